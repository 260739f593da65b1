using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace SpellStone.Game.Art;

/// <summary>
/// The game's art by key, described by data/art.json: an object of Preload groups, each an
/// object of art keys to entries. Every field of an entry is optional:
/// <c>file</c> (default res://art/KEY.webp), <c>size</c> [w, h] in canvas units (default the
/// file's pixel size, else 64 x 64), <c>anchor</c> [x, y] from the top left to the point that
/// sits on the node's origin (default bottom centre), <c>tint</c> (a colour string),
/// <c>mount</c> [x, y] from the anchor to where a turret or weapon sits (default top centre),
/// <c>ornament</c> and <c>front</c> flags, and for animated art <c>clips</c>
/// {name: {frames, fps, loop, file}} (a clip's file defaults to res://art/KEY_CLIP.webp, a
/// horizontal strip of its frames), <c>frame</c> [w, h] (a frame's pixel size, default cut from the
/// first strip, else the size), <c>animScale</c> and <c>animOffset</c>.
/// Textures are made at the asked resolution (pixels per canvas unit) from the file; a key whose
/// file is missing gets a blank placeholder of its size, so the game runs without the art.
/// </summary>
public sealed class ArtLibrary
{
    sealed record Clip(string File, int Frames, float Fps, bool Loop);

    sealed class Entry
    {
        public string File = "";
        public Vector2? Size, Anchor, Mount, Frame, AnimOffset;
        public float? AnimScale;
        public Color Tint = Colors.White;
        public bool Ornament, Front;
        public Dictionary<string, Clip> Clips = [];
    }

    static readonly Vector2 DefaultSize = new(64, 64);

    readonly Dictionary<string, Entry> entries = [];
    readonly Dictionary<string, Entry> unlisted = [];
    readonly Dictionary<string, List<string>> groups = [];
    readonly Dictionary<(string, Vector2I), Texture2D> textures = [];
    readonly Dictionary<string, SpriteFrames> frames = [];

    /// Pixels per canvas unit for world art and for UI art; App sets them from the window.
    public float WorldScale { get; set; } = 1;
    public float UiScale { get; set; } = 1;

    public ArtLibrary(string json)
    {
        using var doc = JsonDocument.Parse(json);
        foreach (var group in doc.RootElement.EnumerateObject())
        {
            var keys = groups[group.Name] = [];
            foreach (var item in group.Value.EnumerateObject())
            {
                keys.Add(item.Name);
                entries[item.Name] = Read(item.Name, item.Value);
            }
        }
    }

    static Entry Read(string key, JsonElement e)
    {
        static Vector2? Vec(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) ? new Vector2(v[0].GetSingle(), v[1].GetSingle()) : null;
        static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.GetBoolean();
        var entry = new Entry
        {
            File = e.TryGetProperty("file", out var f) ? f.GetString()! : $"res://art/{key}.webp",
            Size = Vec(e, "size"), Anchor = Vec(e, "anchor"), Mount = Vec(e, "mount"),
            Frame = Vec(e, "frame"), AnimOffset = Vec(e, "animOffset"),
            AnimScale = e.TryGetProperty("animScale", out var s) ? s.GetSingle() : null,
            Tint = e.TryGetProperty("tint", out var t) ? new Color(t.GetString()!) : Colors.White,
            Ornament = Flag(e, "ornament"), Front = Flag(e, "front"),
        };
        if (e.TryGetProperty("clips", out var clips))
            foreach (var c in clips.EnumerateObject())
                entry.Clips[c.Name] = new Clip(
                    c.Value.TryGetProperty("file", out var cf) ? cf.GetString()! : $"res://art/{key}_{c.Name}.webp",
                    c.Value.GetProperty("frames").GetInt32(),
                    c.Value.TryGetProperty("fps", out var fps) ? fps.GetSingle() : 12,
                    Flag(c.Value, "loop"));
        return entry;
    }

    // A key that art.json does not name still finds its file at the default path.
    Entry Get(string key) => entries.TryGetValue(key, out var e) ? e
        : unlisted.TryGetValue(key, out e) ? e : unlisted[key] = new Entry { File = $"res://art/{key}.webp" };

    static Texture2D? Load(string path) => ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;

    public bool Has(string key) => entries.ContainsKey(key) || ResourceLoader.Exists($"res://art/{key}.webp");

    /// Size in canvas units.
    public Vector2 Size(string key)
    {
        var e = Get(key);
        return e.Size ?? (e.Size = Load(e.File)?.GetSize() ?? DefaultSize).Value;
    }

    public Vector2 Anchor(string key)
    {
        var size = Size(key);
        return Get(key).Anchor ?? new Vector2(size.X / 2, size.Y);
    }

    public Color Tint(string key) => Get(key).Tint;

    /// Where a turret or held weapon sits, from the anchor.
    public Vector2 Mount(string key)
    {
        var anchor = Anchor(key);
        return Get(key).Mount ?? new Vector2(Size(key).X / 2 - anchor.X, -anchor.Y);
    }

    public bool HasOrnament(string key) => Get(key).Ornament;
    public bool IsFront(string key) => Get(key).Front;
    public bool IsAnimated(string key) => Get(key).Clips.Count > 0;

    /// The strip file of an animated key's clip, or null when it has no such clip.
    public string? AnimFile(string key, string clip) => Get(key).Clips.TryGetValue(clip, out var c) ? c.File : null;

    /// Canvas units per frame pixel.
    public float AnimScale(string key) => Get(key).AnimScale ?? Size(key).Y / FrameSize(key).Y;

    // A frame's pixel size: as given, else cut from the first clip's strip, else the size.
    Vector2 FrameSize(string key)
    {
        var e = Get(key);
        if (e.Frame is { } frame) return frame;
        var clip = e.Clips.Values.FirstOrDefault();
        return clip != null && Load(clip.File) is { } strip
            ? new Vector2((float)strip.GetWidth() / clip.Frames, strip.GetHeight()) : Size(key);
    }

    /// The frame's offset that puts the anchor on the origin (for Centered = false).
    public Vector2 AnimOffset(string key) => Get(key).AnimOffset ?? -Anchor(key) / AnimScale(key);

    /// The art at <paramref name="resolution"/> pixels per canvas unit (default WorldScale).
    public Texture2D Texture(string key, float resolution = default)
    {
        if (resolution <= 0) resolution = WorldScale;
        var size = Size(key);
        var px = Pixels(size, resolution);
        if (textures.TryGetValue((key, px), out var cached)) return cached;
        return textures[(key, px)] = Resized(Load(Get(key).File), px);
    }

    public Texture2D UiTexture(string key) => Texture(key, UiScale);

    /// A still figure of the art at <paramref name="scale"/> pixels per canvas unit; animated art
    /// with no still file shows the first frame of its idle clip (else of its first clip).
    public Texture2D Figure(string key, float scale)
    {
        var e = Get(key);
        if (!IsAnimated(key) || ResourceLoader.Exists(e.File)) return Texture(key, scale);
        var size = Size(key);
        var px = Pixels(size, scale);
        // Kept apart from the key's own placeholder, which Texture caches under the key.
        if (textures.TryGetValue(("figure:" + key, px), out var cached)) return cached;
        var sf = Frames(key)!;
        string clip = sf.HasAnimation("idle") ? "idle" : sf.GetAnimationNames()[0];
        return textures[("figure:" + key, px)] = Resized(sf.GetFrameTexture(clip, 0), px);
    }

    // A canvas size in whole pixels at a resolution, never below one pixel.
    static Vector2I Pixels(Vector2 size, float resolution) =>
        new(Math.Max(1, Mathf.RoundToInt(size.X * resolution)), Math.Max(1, Mathf.RoundToInt(size.Y * resolution)));

    // The source resized to the pixel size, or a blank placeholder of that size.
    static Texture2D Resized(Texture2D? source, Vector2I px)
    {
        Image image;
        if (source == null) image = Image.CreateEmpty(px.X, px.Y, false, Image.Format.Rgba8);
        else
        {
            image = source.GetImage();
            if (image.IsCompressed()) image.Decompress();
            image.Resize(px.X, px.Y, Image.Interpolation.Lanczos);
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// A new sprite of the art, scaled back to its canvas size, with its anchor on the origin.
    public Sprite2D Sprite(string key, float? resolution = null)
    {
        var sprite = new Sprite2D { Centered = false };
        Apply(sprite, key, resolution ?? WorldScale);
        return sprite;
    }

    public void Apply(Sprite2D sprite, string key) => Apply(sprite, key, WorldScale);

    void Apply(Sprite2D sprite, string key, float resolution)
    {
        sprite.Texture = Texture(key, resolution);
        sprite.Offset = -Anchor(key) * resolution;
        sprite.Scale = Vector2.One / resolution;
        sprite.Modulate = Tint(key);
    }

    /// The clips of an animated key, or null when it has none; a missing strip gives blank
    /// frames of the frame size.
    public SpriteFrames? Frames(string key)
    {
        if (!IsAnimated(key)) return null;
        if (frames.TryGetValue(key, out var cached)) return cached;
        var e = Get(key);
        var sf = new SpriteFrames();
        sf.RemoveAnimation("default");
        foreach (var (name, clip) in e.Clips)
        {
            sf.AddAnimation(name);
            sf.SetAnimationSpeed(name, clip.Fps);
            sf.SetAnimationLoop(name, clip.Loop);
            var strip = Load(clip.File);
            var framePx = (Vector2I)FrameSize(key);
            var blank = strip == null ? Resized(null, framePx) : null;
            for (int i = 0; i < clip.Frames; i++)
            {
                float w = strip == null ? 0 : (float)strip.GetWidth() / clip.Frames;
                sf.AddFrame(name, blank ?? new AtlasTexture { Atlas = strip, Region = new Rect2(i * w, 0, w, strip!.GetHeight()) });
            }
        }
        return frames[key] = sf;
    }

    /// Loads the art of the groups ahead of use, yielding the done fraction after each key.
    public IEnumerable<float> Preload(params string[] names)
    {
        var keys = names.SelectMany(g => groups.TryGetValue(g, out var k) ? k.Select(key => (g, key)) : []).ToList();
        for (int i = 0; i < keys.Count; i++)
        {
            var (group, key) = keys[i];
            if (IsAnimated(key)) Frames(key);
            else Texture(key, group == "ui" ? UiScale : WorldScale);
            yield return (i + 1f) / keys.Count;
        }
    }
}
