/*
 * Builds the Godot nodes that draw a level's ground: theme palettes, a ground-and-road image
 * rendered once, rivers, lava, ponds, bridges, decor sprites and goal staffs. BakeGround draws the
 * ground fill or texture and every road stroke into an off-screen SubViewport. It returns a root
 * holding both that viewport and a sprite that shows its texture at level scale. River picks one
 * of several drawings from its lava and lake flags and an optional texture; they share the Smooth
 * centerline and a normalised width curve. Road skins, decor variants and the white line texture
 * are loaded into static caches on first use and are kept from then on.
 */
using System.Linq;
using System.Text.Json;
using Godot;
using SpellStone.Sim;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle;

/// <summary>
/// Per-level ground art. The ground (a texture or <c>terrain.gdshader</c>) and the roads
/// (<c>road.gdshader</c>) render once into a texture. Rivers, lava, ponds, bridges, decor
/// and goal markers are built here as well.
/// </summary>
public static class LevelArt
{
    // Decor that lies flat on the ground goes to the flat layer, the rest is depth-sorted.
    static readonly HashSet<string> FlatDecor = new()
    { "field", "quarry_pit", "flowers", "grass_tuft", "rubble", "bramble_patch" };
    /// <summary>
    /// Built by WhiteTexture on the first call and then handed to every road and river Line2D,
    /// which use it with Stretch texture mode.
    /// </summary>
    static Texture2D white;
    /// <summary>Decor art variants per theme (data/kit_decor.json).</summary>
    static Dictionary<string, Dictionary<string, string[]>> kitDecor;
    /// <summary>Road skins by name (data/kit_roads.json).</summary>
    static Dictionary<string, KitRoadStyle> kitRoads;

    /// <summary>Ground and road colours of a theme.</summary>
    public sealed record Palette(
        Color Base, Color Light, Color Dark, Color Accent,
        Color Dirt, Color DirtDark, RoadStyle Road = RoadStyle.Dirt);

    /// <summary>
    /// Cast to int and sent as the road shader's "style" uniform, so the member order sets the
    /// numbers the shader sees: Dirt 0, Cobble 1, Mud 2, Ash 3.
    /// </summary>
    public enum RoadStyle { Dirt, Cobble, Mud, Ash }

    /// <summary>
    /// Road skin from data/kit_roads.json: a tile texture plus verge, ink and band colours
    /// for the road shader's kit mode.
    /// </summary>
    public sealed record KitRoadStyle(Texture2D Texture, Color Verge, Color Ink, Color Band);

    /// <summary>
    /// Any theme not listed, including the "meadow" default that River uses, falls to the last arm.
    /// The arguments are Base, Light, Dark, Accent, Dirt, DirtDark and the road style. BakeGround
    /// sends the first four to the terrain shader and Dirt, DirtDark and Dark to the road shader;
    /// River uses Base as the grass colour next to water.
    /// </summary>
    public static Palette PaletteFor(string theme) => theme switch
    {
        "forest" => new(new("4f7a36"), new("6a9446"), new("33562a"), new("7a8a3a"),
            new("b89464"), new("8a6a44"), RoadStyle.Dirt),
        "quarry" => new(new("8a8a5a"), new("a6a06a"), new("6a6648"), new("b8a27a"),
            new("c9b490"), new("9a8664"), RoadStyle.Cobble),
        "marsh" => new(new("5a6e3a"), new("74884a"), new("3e4e2a"), new("8a8a4a"),
            new("b89c6c"), new("7a6042"), RoadStyle.Mud),
        "crags" => new(new("7a8070"), new("969a84"), new("5a6058"), new("a8a088"),
            new("c0b498"), new("8a7e66"), RoadStyle.Cobble),
        "ashen" => new(new("4a4240"), new("5e5450"), new("2e2826"), new("7a4a32"),
            new("bcb0a6"), new("766860"), RoadStyle.Ash),
        "world" => new(new("7aa04e"), new("94b860"), new("5a8040"), new("c8b070"),
            new("d8b88a"), new("a8865a"), RoadStyle.Dirt),
        _ => new(new("6c9e44"), new("8cb85a"), new("4f8034"), new("c2b066"),
            new("caa472"), new("9a7448"), RoadStyle.Dirt),
    };

    /// <summary>
    /// The whole level's ground plus, per road, a Line2D carrying the road shader
    /// (<c>road.gdshader</c>) in three passes.
    /// </summary>
    public static Node2D BakeGround(
        Vector2 size, Palette pal, IEnumerable<IReadOnlyList<Vector2>> roads,
        float roadWidth = 120f,
        IReadOnlyList<(Vector2 Center, Palette Pal)> regions = null,
        Texture2D roadTexture = null, Node2D overlay = null, KitRoadStyle kitRoad = null,
        Texture2D groundTexture = null,
        IReadOnlyList<Texture2D> landTextures = null,
        IReadOnlyList<int> regionTiles = null,
        float relief = 0f)
    {
        // Ground and roads render once into a SubViewport, which is then shown as a texture.
        float gs = Mathf.Clamp(App.I.Art.WorldScale * 0.6f, 0.6f, 4096f / size.X);
        // gs is the ratio of bake pixels to level units. For example, WorldScale 2 gives 1.2,
        // unless the canvas is wider than 4096/1.2 (about 3413); then the upper bound caps the
        // render at 4096 px wide. The size is truncated to whole pixels. UpdateMode.Once renders a
        // single frame, so children changed after that frame do not show.
        var gsv = new SubViewport
        {
            Size = new Vector2I((int)(size.X * gs), (int)(size.Y * gs)),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
            TransparentBg = false, Disable3D = true,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Linear,
        };
        // Every level-space child goes under this scaled node so it lands on viewport pixels; the
        // Sprite2D at the end undoes this with a scale of 1/gs.
        var gsc = new Node2D { Scale = Vector2.One * gs };
        gsv.AddChild(gsc);

        // The terrain material is always built, but it is drawn only by the ColorRect fallback
        // used when there is no ground texture.
        var ground = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/terrain.gdshader") };
        ground.SetShaderParameter("base", pal.Base);
        ground.SetShaderParameter("light", pal.Light);
        ground.SetShaderParameter("dark", pal.Dark);
        ground.SetShaderParameter("accent", pal.Accent);
        ground.SetShaderParameter("size", size);
        ground.SetShaderParameter("relief", relief);
        // Land tiles are switched on only with exactly four textures, which go into uniforms
        // land_0 to land_3, and only if a region-to-tile table is supplied as well.
        if (landTextures is { Count: 4 } && regionTiles is not null)
        {
            ground.SetShaderParameter("use_land_tiles", true);
            for (int i = 0; i < landTextures.Count; i++) ground.SetShaderParameter("land_" + i, landTextures[i]);
            ground.SetShaderParameter("region_tile", regionTiles.ToArray());
        }
        // region_count is capped at 8; the position and colour arrays are built from the full
        // regions list.
        if (regions is { Count: > 0 }) // distinct land per region, per-pixel blended
        {
            ground.SetShaderParameter("region_count", Mathf.Min(8, regions.Count));
            ground.SetShaderParameter("region_pos", regions.Select(r => r.Center).ToArray());
            ground.SetShaderParameter("region_base", regions.Select(r => r.Pal.Base).ToArray());
            ground.SetShaderParameter("region_light", regions.Select(r => r.Pal.Light).ToArray());
            ground.SetShaderParameter("region_dark", regions.Select(r => r.Pal.Dark).ToArray());
        }
        // Whole-level ground texture when there is one -- else the terrain shader fill.
        if (groundTexture is not null)
        {
            var gsz = groundTexture.GetSize();
            // Whether to tile or to cover-fit is decided only by "_tile" in the texture's resource
            // path; GroundTexture's quarry choice, meadow_tile.png, takes the tiling branch.
            if (groundTexture.ResourcePath.Contains("_tile"))
            {
                // Tiling pattern: fill with repeat.
                var bg = new TextureRect
                {
                    Texture = groundTexture, StretchMode = TextureRect.StretchModeEnum.Tile,
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    Size = size * 1.4f, Scale = Vector2.One / 1.4f,
                    TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
                };
                // The rect is 1.4 times the canvas size and scaled back by 1/1.4, so it still
                // covers the canvas exactly while each repeat of the texture draws at 1/1.4 of its
                // pixel size.
                gsc.AddChild(bg);
            }
            else
            {
                // The larger ratio makes the texture cover both dimensions, and the overflow is
                // centred and cropped. Example: a 3000x1800 canvas and a 2000x1000 texture give
                // ratios 1.5 and 1.8; the cover is 1.8, so the texture draws at 3600x1800 from
                // position (-300, 0).
                float cover = Mathf.Max(size.X / gsz.X, size.Y / gsz.Y);
                gsc.AddChild(new TextureRect { Texture = groundTexture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, Size = gsz * cover, Position = (size - gsz * cover) / 2 });
            }
        }
        else gsc.AddChild(new ColorRect { Size = size, Material = ground });
        // The overlay is added after the ground but before any road line, so it draws above the
        // ground and beneath the roads. It becomes part of the baked image.
        if (overlay is not null) gsc.AddChild(overlay);

        var white = WhiteTexture();
        var poly = roads.ToList();
        // The stroke is 40 px wider than the road on each side, so the shader has a margin outside
        // road_width to paint into. Example: roadWidth 120 gives a 200 px line.
        float line = roadWidth + 80f;
        var roadShader = GD.Load<Shader>("res://shaders/road.gdshader");

        // Three passes over all roads, in order: every road gets its stroke of one pass
        // before any road gets the next.
        for (int pass = 0; pass < 3; pass++)
        {
            // Each pass gets one new material, and every road's Line2D in that pass shares it.
            // Because later children draw on top, all pass-1 strokes cover all pass-0 strokes, and
            // so on, so road_pass selects the layer the shader paints.
            var rm = new ShaderMaterial { Shader = roadShader };
            rm.SetShaderParameter("dirt", pal.Dirt);
            rm.SetShaderParameter("dirt_dark", pal.DirtDark);
            rm.SetShaderParameter("grass_dark", pal.Dark);
            rm.SetShaderParameter("road_pass", pass);
            rm.SetShaderParameter("style", (int)pal.Road);
            rm.SetShaderParameter("line_width", line);
            rm.SetShaderParameter("road_width", roadWidth);
            // The kit skin takes precedence; roadTexture is used only when kitRoad is null.
            if (kitRoad is not null)
            {
                rm.SetShaderParameter("kit", true);
                rm.SetShaderParameter("surface", kitRoad.Texture);
                rm.SetShaderParameter("verge_col", kitRoad.Verge);
                rm.SetShaderParameter("ink_col", kitRoad.Ink);
                rm.SetShaderParameter("band_col", kitRoad.Band);
                // Worked example: a 512x256 tile with roadWidth 120 is scaled by 228/512, giving a
                // 228x114 tile_size; the aspect ratio is kept.
                var sz = kitRoad.Texture.GetSize();
                // One tile spans 1.9x the road width.
                rm.SetShaderParameter("tile_size", sz * (roadWidth * 1.9f / sz.X));
            }
            else if (roadTexture is not null) { rm.SetShaderParameter("use_texture", true); rm.SetShaderParameter("surface", roadTexture); }
            foreach (var p in poly)
                gsc.AddChild(new Line2D { Points = p.ToArray(), Width = line, JointMode = Line2D.LineJointMode.Round,
                    BeginCapMode = Line2D.LineCapMode.Round, EndCapMode = Line2D.LineCapMode.Round,
                    Texture = white, TextureMode = Line2D.LineTextureMode.Stretch, Material = rm, Antialiased = true });
        }

        // The viewport stays in the returned tree alongside the sprite that shows its texture. The
        // sprite's 1/gs scale maps bake pixels back to level units, so the result lines up with
        // other level-space nodes.
        var rootG = new Node2D { Name = "Ground" };
        rootG.AddChild(gsv);
        var gtex = new Sprite2D { Texture = gsv.GetTexture(), Centered = false,
            Scale = Vector2.One / gs, TextureFilter = CanvasItem.TextureFilterEnum.Linear };
        rootG.AddChild(gtex);
        return rootG;
    }

    // The canvas a level's geometry is laid out in.
    public static Vector2 CanvasSize => new(Rules.CanvasWidth, Rules.CanvasHeight);

    /// <summary>Tiny 4x4 white texture for the painted lines -- cached.</summary>
    static Texture2D WhiteTexture()
    {
        // The first call creates the texture and stores it; every later call returns the same
        // instance.
        if (white is not null) return white;
        var img = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
        img.Fill(Colors.White);
        var tex = ImageTexture.CreateFromImage(img);
        white = tex;
        return tex;
    }

    /// <summary>
    /// Each point is [x, y, width]. The width curve's x value is the cumulative distance along the
    /// raw points divided by the total, and its y value is width/maxW. Example: (0,0,40),
    /// (300,0,80), (400,0,60) give cum 0, 300, 400 and curve points (0,0.5), (0.75,1), (1,0.75).
    /// </summary>
    public static Node2D River(
        List<float[]> points, bool lava = false,
        string theme = "meadow", bool? lake = null, Texture2D riverTexture = null)
    {
        float maxW = points.Max(p => p[2]);
        var curve = new Curve();
        var raw = points.Select(p => new Vector2(p[0], p[1])).ToArray();
        var cum = new float[raw.Length];
        for (int i = 1; i < raw.Length; i++) cum[i] = cum[i - 1] + raw[i - 1].DistanceTo(raw[i]);
        for (int i = 0; i < raw.Length; i++)
            curve.AddPoint(new Vector2(cum[i] / cum[^1], points[i][2] / maxW), 0,0,
                Curve.TangentMode.Free, Curve.TangentMode.Free);
        // The curve carries the width along the river, the smoothed centerline the line itself.
        var smooth = Smooth(raw, 10);
        // The length is measured on the smoothed line, not the raw points; the lava taper, the
        // lava and water shaders and the pond strip all use it.
        float length = 0f;
        for (int i = 1; i < smooth.Length; i++) length += smooth[i - 1].DistanceTo(smooth[i]);

        var root = new Node2D { Name = "River" };

        // An explicit lake flag beats inference (a lake lies wholly on the canvas).
        bool isLake = lake ?? points.All(p => p[0] >= 0 && p[1] >= 0 && p[0] <= CanvasSize.X && p[1] <= CanvasSize.Y);
        // Painted texture on one thick strip: lava always, water only for open rivers.
        if (riverTexture is not null && (lava || !isLake))
        {
            // By default the strip uses the plain width curve; only a lava lake swaps in the
            // tapered copy below.
            var tapered = curve;
            if (lava && isLake)
            {
                // A lava lake tapers to nothing at both ends, over at most 80 px
                // (a quarter of the length for short ones).
                tapered = new Curve();
                // reach is the fraction of the length used for each end's taper. Example: length
                // 1000 gives 80/1000 = 0.08, so the first and last 8% taper. Length 200 gives 0.4,
                // which the cap cuts to 0.25.
                float reach = Mathf.Min(0.25f, 80f / length);
                // The taper is resampled at 65 evenly spaced points. u rises from 0 at each end to
                // 1 at distance reach. Example: with reach 0.25, s = 0.125 gives u = 0.5 and tip =
                // sqrt(0.75), about 0.866, times the original width there.
                for (int i = 0; i <= 64; i++)
                {
                    float s = (float)i / 64;
                    float u = Mathf.Clamp(Mathf.Min(s, 1f - s) / reach, 0f, 1f);
                    // sqrt(1-(1-u)^2) is the quarter-circle taper, so the ends come out rounded.
                    float tip = Mathf.Sqrt(1f - (1f - u) * (1f - u));
                    tapered.AddPoint(new Vector2(s, curve.Sample(s) * tip), 0f, 0f,
                        Curve.TangentMode.Free, Curve.TangentMode.Free);
                }
            }

            // The strip is wider than the widest point (by 90 for lava, 80 for water), so the
            // painted edges have room. Tile mode repeats the texture along the line.
            root.AddChild(new Line2D
            {
                Points = smooth, Width = maxW + (lava ? 90 : 80), WidthCurve = tapered,
                Texture = riverTexture, TextureMode = Line2D.LineTextureMode.Tile,
                TextureRepeat = CanvasItem.TextureRepeatEnum.Enabled,
                TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                Material = new ShaderMaterial { Shader = GD.Load<Shader>(
                    lava ? "res://shaders/painted_lava.gdshader" : "res://shaders/painted_river.gdshader") },
                JointMode = Line2D.LineJointMode.Round, Antialiased = true,
            });
            return root;
        }
        // Lava reaches this branch only without a texture, since lava with a texture returned
        // above. This branch is taken for lakes and rivers alike.
        if (lava)
        {
            float lineWidth = maxW + 90f;
            void Lava(ShaderMaterial m)
            {
                m.SetShaderParameter("river_length", length);
                m.SetShaderParameter("river_width", maxW);
                m.SetShaderParameter("line_width", lineWidth);
            }
            // Add is the local helper below. It uses the untapered curve and the smoothed points
            // and gives this strip no round caps.
            Add(lineWidth, GD.Load<Shader>("res://shaders/lava.gdshader"), Lava, false);
            return root;
        }

        var pal = PaletteFor(theme);
        // Marsh water gets its own deep and shallow pair; every other theme shares the default
        // pair.
        var (deep, shallow) = theme == "marsh"
            ? (new Color("1f5a5c"), new Color("5f9c82"))  // choked, peaty swamp water
            : (new Color("216b9e"), new Color("5cb8cc"));

        // Water lakes arrive here whether or not a texture was given, because the textured branch
        // above excludes them.
        if (isLake)
        {
            // Pond: the strip runs 60 px past both ends along the end chords, its width
            // curve padded to match; the pond shader gets the widths to draw its banks.
            var s0 = smooth[0] - smooth[1];
            // s0 and en are the directions of the first and last chords. The strip is extended 60
            // px past each end along them, so the pond shader has room to close the banks.
            Vector2 last = smooth[^1];
            var en = (last - smooth[^2]).Normalized();
            var endPts = new[] { smooth[0] + s0.Normalized() * 60f }
                .Concat(smooth).Append(last + en * 60f).ToArray();
            const float pad = 60f, bank = 40f;
            // Sixteen width samples in level units, at i/15 along the curve, are sent to the pond
            // shader as "widths".
            var widths = new float[16];
            for (int i = 0; i < 16; i++) widths[i] = curve.Sample(i / 15f) * maxW;
            // Each tip point is a width sample plus 80 (a 40 px bank on each side), divided by
            // wMax. The x positions shift the samples inward by the pad. Example: length 600 gives
            // total 720, so sample 0 sits at 60/720 (about 0.083) and sample 15 at 660/720. The
            // extra points at x = 0 and 1 repeat the end widths.
            float wMax = maxW + 80f;
            var tip = new Curve();
            float total = length + pad * 2;
            tip.AddPoint(new Vector2(0, (widths[0] + 80f) / wMax), 0,0,
                Curve.TangentMode.Free, Curve.TangentMode.Free);
            for (int i = 0; i < 16; i++) tip.AddPoint(
                new Vector2((pad + length * i / 15f) / total, (widths[i] + 80f) / wMax), 0,0,
                Curve.TangentMode.Free, Curve.TangentMode.Free);
            tip.AddPoint(new Vector2(1, (widths[15] + 80f) / wMax), 0,0,
                Curve.TangentMode.Free, Curve.TangentMode.Free);

            void Pond(ShaderMaterial m)
            {
                Deep(m);
                m.SetShaderParameter("strip_length", total);
                m.SetShaderParameter("pad", pad);
                m.SetShaderParameter("bank", bank);
                m.SetShaderParameter("widths", widths);
                // The lily amount depends on the theme only: 1 for marsh, 0.4 for forest, 0
                // otherwise.
                m.SetShaderParameter("lilies", theme == "marsh" ? 1f : theme == "forest" ? 0.4f : 0f);
            }
            // Add assigns the smoothed points and the plain curve; both are replaced right after
            // by the padded points and the tip curve.
            var pond = Add(wMax, GD.Load<Shader>("res://shaders/pond.gdshader"), Pond, false);
            pond.Points = endPts;
            pond.WidthCurve = tip;
            return root;
        }

        float bankWidth = maxW + 80f;
        // The bank strip is added first and the narrower water strip second, so the water draws on
        // top; both get round caps.
        Add(bankWidth, GD.Load<Shader>("res://shaders/riverbank.gdshader"), Cliffline, true);
        Add(maxW, GD.Load<Shader>("res://shaders/water.gdshader"), WaterSetup, true);
        return root;

        // Every strip is appended to root in call order, so later calls draw above earlier ones.
        // The Line2D is returned so the caller can override its points or width curve.
        Line2D Add(float width, Shader shader, Action<ShaderMaterial> setup, bool roundEnds)
        {
            var m = new ShaderMaterial { Shader = shader };
            setup(m);
            var line = new Line2D
            {
                Points = smooth, Width = width, WidthCurve = curve,
                Texture = WhiteTexture(), TextureMode = Line2D.LineTextureMode.Stretch,
                JointMode = Line2D.LineJointMode.Round, Material = m, Antialiased = true,
            };
            if (roundEnds) line.BeginCapMode = line.EndCapMode = Line2D.LineCapMode.Round;
            root.AddChild(line);
            return line;
        }
        // width_ratio is the share of the bank strip that the water covers. Example: maxW 100
        // gives 100/180.
        void Cliffline(ShaderMaterial m)
        {
            Deep(m);
            m.SetShaderParameter("width_ratio", maxW / bankWidth);
        }
        void WaterSetup(ShaderMaterial m)
        {
            Deep(m);
            m.SetShaderParameter("river_length", length);
            m.SetShaderParameter("river_width", maxW);
        }
        // This is the water colour setup shared by the pond, bank and water materials; only the
        // water-based shaders use it.
        void Deep(ShaderMaterial m)
        {
            m.SetShaderParameter("deep", deep);
            m.SetShaderParameter("shallow", shallow);
            m.SetShaderParameter("grass", pal.Base);
        }
    }

    /// <summary>
    /// One sprite is centred on the mean of the points and rotated to the first-to-last chord. Its
    /// length is the chord plus the maximum width, and its height is that width plus 90. Example:
    /// ends (100,200) and (500,200) with width 120 scale the texture to 520 by 210 px.
    /// </summary>
    public static Node2D PaintedLavaLake(List<float[]> points, Texture2D texture)
    {
        var a = new Vector2(points[0][0], points[0][1]);
        var b = new Vector2(points[^1][0], points[^1][1]);
        float width = points.Max(p => p[2]);
        return new Sprite2D
        {
            Texture = texture,
            Position = new(points.Average(p => p[0]), points.Average(p => p[1])),
            Rotation = (b - a).Angle(),
            Scale = new((a.DistanceTo(b) + width) / texture.GetWidth(), (width + 90f) / texture.GetHeight()),
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
            Material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/painted_lava_lake.gdshader") },
        };
    }
    /// <summary>
    /// This is a uniform Catmull-Rom spline, and the curve passes through every input point (t = 0
    /// gives p1). At the ends, the first and last points stand in for the missing neighbours. Each
    /// segment yields `samples` points, plus the final input point, so 4 points at 10 samples give
    /// 31. Inputs with fewer than 3 points come back as the same array.
    /// </summary>
    public static Vector2[] Smooth(Vector2[] pts, int samples)
    {
        // This early return hands back the caller's own array instead of a new one.
        if (pts.Length < 3) return pts;
        var outp = new List<Vector2>();
        for (int i = 0; i < pts.Length - 1; i++)
        {
            var p0 = pts[Mathf.Max(0, i - 1)]; var p1 = pts[i]; var p2 = pts[i + 1]; var p3 = pts[Mathf.Min(pts.Length - 1, i + 2)];
            for (int s = 0; s < samples; s++)
            {
                float t = (float)s / samples;
                outp.Add(0.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (-p0 + 3 * p1 - 3 * p2 + p3) * t * t * t));
            }
        }
        outp.Add(pts[^1]);
        return outp.ToArray();
    }

    public static Node2D Bridge(float x, float y, float angleDeg, float length = 230f, float width = 132f)
    {
        if (App.I.Art.Has("kit_bridge"))
        {
            // This folds the angle into [-90, 90), since a bridge and its 180° turn span the same
            // crossing. Example: 150 gives PosMod(240,180) - 90 = -30.
            float a2 = Mathf.PosMod(angleDeg + 90f, 180f) - 90f;  // keeps the kit bridge upright
            var kb = new Node2D { Position = new(x, y), RotationDegrees = a2, Name = "Bridge" };
            var ks = App.I.Art.Sprite("kit_bridge");
            // The kit sprite is scaled relative to the default 230x132, with a further 0.9 across
            // the width.
            ks.Scale *= new Vector2(length / 230f, width / 132f * 0.9f);
            kb.AddChild(ks); return kb;
        }
        var b = new Node2D { Position = new(x, y), RotationDegrees = angleDeg, Name = "Bridge" };
        var deck = new Polygon2D
        {
            Polygon =
            [
                new(-length / 2, -width / 2), new(length / 2, -width / 2),
                new(length / 2, width / 2), new(-length / 2, width / 2),
            ],
            Color = new("8a5a32"),
        };
        b.AddChild(deck);
        // Planks start 14 px in from the left end and repeat every 22 px. The default length 230
        // gives s = -101 to 97, which is 10 planks.
        for (float s = -length / 2 + 14; s < length / 2; s += 22)
            b.AddChild(new Line2D { Points = [new(s, -width / 2), new(s, width / 2)], Width = 3, DefaultColor = new("5a3b22") });
        foreach (int side in new[] { -1, 1 })
        {
            b.AddChild(new Line2D
            {
                Points = [new(-length / 2, side * width / 2), new(length / 2, side * width / 2)],
                Width = 12, DefaultColor = new("6d4626"),
                BeginCapMode = Line2D.LineCapMode.Round, EndCapMode = Line2D.LineCapMode.Round,
            });
            // Posts are placed every quarter of the length, with both ends included. For the
            // default 230 that is -115, -57.5, 0, 57.5 and 115, five per rail.
            for (float s = -length / 2; s <= length / 2; s += length / 4)
                b.AddChild(new Polygon2D
                {
                    Polygon = [new(-7, -7), new(7, -7), new(7, 7), new(-7, 7)],
                    Color = new("4a2e1a"),
                    Position = new(s, side * width / 2),
                });
        }
        return b;
    }

    /// <summary>The decor's actual art: a per-theme variant from data/kit_decor.json,
    /// stable per position.</summary>
    static string DecorArt(DecorDef d, string theme)
    {
        // This loads once. A missing file, or JSON that deserializes to null, leaves an empty map,
        // so every lookup then falls back to d.Art.
        kitDecor ??= Godot.FileAccess.FileExists("res://data/kit_decor.json")
            ? JsonSerializer.Deserialize(Godot.FileAccess.GetFileAsString("res://data/kit_decor.json"),
                SimJsonContext.Default.DictionaryStringDictionaryStringStringArray)
              ?? new Dictionary<string, Dictionary<string, string[]>>()
            : new();
        if (!kitDecor.TryGetValue(d.Art, out var pools)) return d.Art;
        string[] pool;
        // The theme's pool is tried first, then the "*" pool, and otherwise the decor's own art is
        // used.
        if (theme is null || !pools.TryGetValue(theme, out pool))
            if (!pools.TryGetValue("*", out pool)) return d.Art;
        if (pool.Length == 0) return d.Art;
        // Both coordinates are truncated to integers, multiplied, XORed and taken modulo the pool
        // size. The same position always picks the same variant across runs.
        uint h = (uint)((int)d.X * 73856093 ^ (int)d.Y * 19349663);
        var pick = pool[(int)(h % (uint)pool.Length)];
        // A variant the art library lacks is replaced by the base art.
        return App.I.Art.Has(pick) ? pick : d.Art;
    }

    /// <summary>
    /// This overload uses one theme for every position.
    /// </summary>
    public static void Decor(IEnumerable<DecorDef> decor, Node2D flatLayer,
        Node2D sortedLayer, string theme = null,
        IReadOnlyList<Rect2> keepClear = null)
        => Decor(decor, flatLayer, sortedLayer, _ => theme, keepClear);

    /// <summary>
    /// Each decor's theme comes from its position, so decor near region borders can take the
    /// neighbouring theme's variants. keepClear filters only sorted decor.
    /// </summary>
    public static void Decor(IEnumerable<DecorDef> decor, Node2D flatLayer,
        Node2D sortedLayer, Func<Vector2, string> themeAt,
        IReadOnlyList<Rect2> keepClear = null)
    {
        // With the kit's house art present, a village becomes a cluster of three small houses.
        if (App.I.Art.Has("kd_F1_decor_1@house_small"))
            decor = decor.SelectMany<DecorDef, DecorDef>(d =>
                d.Art == "village"
                    ? new[] { (-95f, 10f), (75f, -25f), (5f, 45f) }.Select(o => new DecorDef
                    {
                        Art = "house_small", X = d.X + o.Item1, Y = d.Y + o.Item2,
                        Scale = d.Scale * 0.9f, Flip = o.Item1 > 0,
                    })
                    : new[] { d });
        foreach (var d in decor)
        {
            // The base name must exist in the art library even when a themed variant is drawn, so
            // expanded houses are skipped if house_small is missing.
            if (!App.I.Art.Has(d.Art)) continue;
            var art = DecorArt(d, themeAt(new(d.X, d.Y)));
            // Flatness is judged by the base name, not the variant.
            if (keepClear is not null && !FlatDecor.Contains(d.Art))
            {
                // Skip a sorted decor whose drawn art reaches into a keep-clear area.
                var siz = App.I.Art.Size(art) * d.Scale;
                var anc = App.I.Art.Anchor(art) * d.Scale;
                float left = d.Flip ? d.X - (siz.X - anc.X) : d.X - anc.X;
                var drawn = new Rect2(left, d.Y - anc.Y, siz.X, siz.Y).Grow(-Mathf.Min(siz.X, siz.Y) * 0.12f);
                if (keepClear.Any(r => r.Intersects(drawn))) continue;
            }
            var spr = App.I.Art.Sprite(art);
            var n = new Node2D { Position = new(d.X, d.Y), Scale = new(d.Flip ? -d.Scale : d.Scale, d.Scale) };
            n.AddChild(spr);
            if (d.Art == "windmill")
            {
                // The sails turn forever, one turn every 9 s.
                var sails = App.I.Art.Sprite("windmill_blades");
                // The sails are a child of the windmill node, so they share its scale and flip.
                // They sit at a fixed offset above its origin.
                sails.Position = new(0, -176);
                n.AddChild(sails);
                // SetLoops with no count repeats without end. Each loop restarts from 0 and
                // reaches Tau in 9 s; the tween is bound to the sails node.
                sails.CreateTween().SetLoops().TweenProperty(sails, "rotation", Mathf.Tau, 9.0).From(0f);
            }
            (FlatDecor.Contains(d.Art) ? flatLayer : sortedLayer).AddChild(n);
        }
    }

    /// <summary>Goal markers: a pair of animated staffs flanking the last on-board point of each
    /// road, one pair per destination. Returns the staff positions.</summary>
    public static List<Vector2> GoalPosts(LevelDef level, Node2D sortedLayer, float roadWidth = 120f)
    {
        // This is a fixed rectangle of level coordinates that counts as on-board.
        bool Inside(Vector2 q) => q.X >= 454 && q.X <= 2874 && q.Y >= 390 && q.Y <= 1450;

        var ends = new List<Vector2>();
        var posts = new List<Vector2>();
        foreach (var path in Roads(level))
        {
            // The search walks back from the last point to the last one inside the rectangle. A
            // road that is inside only at its first point, or never, gets no posts.
            int i = path.Count - 1;
            while (i > 0 && !Inside(path[i])) i--; // generated paths continue out of bounds
            if (i <= 0) continue;
            var p = path[i];
            // Ends within 80 px of an earlier one are skipped. The dedupe compares road ends,
            // before the per-level overrides below replace p.
            if (ends.Any(e => e.DistanceTo(p) < 80f)) continue; // one pair per destination
            ends.Add(p);
            // dir is the chord between the neighbours of point i, with indices clamped at the path
            // ends. The normal is dir turned a quarter turn.
            var dir = (path[Mathf.Min(path.Count - 1, i + 1)] - path[Mathf.Max(0, i - 1)]).Normalized();
            var normal = new Vector2(-dir.Y, dir.X);
            // For these level indices, the post position and facing come from fixed values. A zero
            // dir also drops the 190 px push along the road.
            if (level.Index == 2) { p = new Vector2(430, 1043); dir = Vector2.Zero; normal = Vector2.Down; }
            if (level.Index == 4) { p = new Vector2(2950, 900); dir = Vector2.Zero; normal = Vector2.Down; }
            float clearance = 38f; // gap between the road edge and a staff
            // Level 5 also uses a smaller gap between the road edge and each staff.
            if (level.Index == 5) { p = new Vector2(866, 1684); dir = Vector2.Zero; normal = Vector2.Right; clearance = 14f; }
            if (level.Index == 19) { p = new Vector2(835, 340); dir = Vector2.Zero; normal = Vector2.Right; }
            // Each staff sits at p + dir·190 ± normal·(roadWidth/2 + clearance). With the defaults
            // that is 98 px from the road's centre on each side.
            foreach (float side in new[] { -1f, 1f })
            {
                var outward = normal * side;
                // Staffs on the upper or left side face the other way.
                bool flip = outward.Y < -0.01f || (Mathf.Abs(outward.Y) <= 0.01f && outward.X < 0f);
                var post = new Node2D
                {
                    Position = p + dir * 190f + normal * (roadWidth / 2 + clearance) * side,
                    Scale = new(flip ? -1 : 1, 1),
                };
                var staff = new AnimatedSprite2D
                {
                    SpriteFrames = App.I.Art.Frames("goal_staff"),
                    Centered = false, Offset = App.I.Art.AnimOffset("goal_staff"),
                    Scale = Vector2.One * App.I.Art.AnimScale("goal_staff"),
                    TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps,
                };
                post.AddChild(staff);
                staff.Play("loop");
                // The two staffs start on different frames so they do not animate in step.
                staff.Frame = side < 0f ? 0 : 2;
                sortedLayer.AddChild(post);
                // The positions are returned in the sorted layer's coordinates, one per staff, so
                // two entries come back per destination.
                posts.Add(post.Position);
            }
        }
        return posts;
    }

    /// <summary>The level's road skin by theme, loaded once from data/kit_roads.json;
    /// null when the skin is missing.</summary>
    public static KitRoadStyle KitRoad(LevelDef level)
    {
        // The cache is built on the first call, and a missing file leaves it empty. Each entry
        // needs texture, verge, ink and band string fields; an entry whose texture fails to load
        // is left out.
        if (kitRoads is null)
        {
            kitRoads = new Dictionary<string, KitRoadStyle>();
            if (Godot.FileAccess.FileExists("res://data/kit_roads.json"))
            {
                using var doc = JsonDocument.Parse(Godot.FileAccess.GetFileAsString("res://data/kit_roads.json"));
                foreach (var entry in doc.RootElement.EnumerateObject())
                {
                    var tex = GD.Load<Texture2D>(entry.Value.GetProperty("texture").GetString());
                    if (tex is null) continue;
                    kitRoads[entry.Name] = new KitRoadStyle(tex,
                        new Color(entry.Value.GetProperty("verge").GetString()),
                        new Color(entry.Value.GetProperty("ink").GetString()),
                        new Color(entry.Value.GetProperty("band").GetString()));
                }
            }
        }
        // Each theme maps to a skin name, with "sand" as the fallback. The result is null when
        // that name was not loaded.
        string skin = level.Visual.Theme switch
        {
            "quarry" => "mauve",
            "crags" or "ashen" => "slate",
            "marsh" => "moss",
            _ => "sand",
        };
        return kitRoads.GetValueOrDefault(skin);
    }

    /// <summary>Whole-level ground texture for the level's theme, or null for the shader fill.</summary>
    public static Texture2D GroundTexture(LevelDef level)
    {
        // The level whose Index equals the catalog's level count gets the purple ground, whatever
        // its theme. Themes not listed return null, which sends BakeGround to the terrain shader
        // fill.
        string ground = level.Index == App.I.Catalog.Levels.Count
            ? "purple"
            : level.Visual.Theme switch
            {
                "crags" => "slate",
                "ashen" => "brown",
                "forest" or "marsh" => "green",
                "meadow" => "meadow",
                "quarry" => "quarry",
                _ => null,
            };
        // Meadow uses a single image that BakeGround cover-fits. Quarry's file name contains
        // "_tile", so BakeGround repeats it.
        return ground switch
        {
            null => null,
            "meadow" => GD.Load<Texture2D>("res://art/kit/ground/meadow_field.png"),
            "quarry" => GD.Load<Texture2D>("res://art/kit/ground/meadow_tile.png"),
            _ => GD.Load<Texture2D>("res://art/kit/ground/cave_battleground_" + ground + ".png"),
        };
    }

    /// <summary>Painted road surface for the level's theme.</summary>
    public static Texture2D RoadTexture(LevelDef level) => level.Visual.Theme switch
    {
        "forest" => GD.Load<Texture2D>("res://textures/roads/brown_flagstones.png"),
        "quarry" => GD.Load<Texture2D>("res://textures/roads/pale_cracked_stone.png"),
        "marsh" => GD.Load<Texture2D>("res://textures/roads/olive_mud.png"),
        "ashen" => GD.Load<Texture2D>("res://textures/roads/grey_paving.png"),
        _ => GD.Load<Texture2D>("res://textures/roads/flagstone_earth.png"),
    };

    /// <summary>The level's ground paths as point lists (flying paths have no road).</summary>
    public static IEnumerable<IReadOnlyList<Vector2>> Roads(LevelDef level)
        => level.Paths.Where(p => !p.Flying)
            .Select(p => (IReadOnlyList<Vector2>)p.Points.Select(x => new Vector2(x[0], x[1])).ToList());
}
