using Godot;

namespace SpellStone.Game.Story;

/// <summary>
/// The smouldering ash pit — waking life: deep dark, a glow that seeps from below, and embers that
/// drift rather than fall. Shared so the Hall and the Arena read as one place. Pure draw — no state.
/// </summary>
public static class Smoulder
{
    /// <summary>The deep-crimson backdrop. <paramref name="heart"/> brightens the glow below so the
    /// Arena can run hotter than the Hall.</summary>
    public static TextureRect Backdrop(float alpha = 0.97f, Color? heart = null)
    {
        var grad = new Gradient();
        var h = heart ?? new Color(0.32f, 0.07f, 0.03f, 1f);
        // The alpha always overrides the heart colour's alpha, so callers pass only the hue.
        h.A = alpha;
        grad.SetColor(0, h);
        grad.SetColor(1, new Color(0.02f, 0.01f, 0.01f, alpha));
        // Inserting a mid stop at 0.55 keeps the dark outer ring wide and the warm core small.
        grad.AddPoint(0.55f, new Color(0.12f, 0.03f, 0.02f, alpha));
        var tex = new GradientTexture2D
        {
            Gradient = grad,
            Fill = GradientTexture2D.FillEnum.Radial,
            Width = 256, Height = 256,
            FillFrom = new Vector2(0.32f, 0.55f),
            FillTo = new Vector2(1.15f, 1.10f),
        };
        var back = new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                                     StretchMode = TextureRect.StretchModeEnum.Scale };
        back.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        return back;
    }

    public static readonly Color Ember = new("ff7a1e");
    public static readonly Color EmberPale = new("ffcf8a");

    /// <summary>A soft round glow (additive use), for keepsakes and the flame pit.</summary>
    public static TextureRect Glow(Color color, float size)
    {
        var grad = new Gradient();
        grad.SetColor(0, color);
        // The outer stop keeps the same hue with zero alpha, so the edge fades out rather than
        // going toward black.
        var clear = color;
        clear.A = 0f;
        grad.SetColor(1, clear);
        var tex = new GradientTexture2D
        {
            Gradient = grad, Fill = GradientTexture2D.FillEnum.Radial,
            Width = 128, Height = 128,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        };
        return new TextureRect
        {
            Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Size = new Vector2(size, size), PivotOffset = new Vector2(size, size) / 2f,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
    }

    /// <summary>Embers that drift up from the pit — never fall. Lifetime is long and the motion
    /// is the sway, so the scene never looks static.</summary>
    public static CpuParticles2D Embers(float width, int amount = 60)
    {
        var fade = new Gradient();
        fade.SetColor(0, new Color(1f, 0.9f, 0.5f, 0f));
        fade.SetColor(1, new Color(1f, 0.30f, 0.05f, 0f));
        fade.AddPoint(0.15f, new Color(1f, 0.75f, 0.30f, 1f));
        // Both ends of the ramp are fully transparent, so each ember fades in over the first 15%
        // of its life (about 0.9 s of the 6 s) and fades out toward the end.
        return new CpuParticles2D
        {
            Amount = amount, Lifetime = 6.0, Preprocess = 6.0,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(width / 2f, 10f),
            Direction = Vector2.Up, Spread = 20f,
            Gravity = new Vector2(0f, -10f), InitialVelocityMin = 40f, InitialVelocityMax = 110f,
            ScaleAmountMin = 0.12f, ScaleAmountMax = 0.32f,
            ColorRamp = fade,
            AngleMin = 0f, AngleMax = 45f,
            AngularVelocityMin = -40f, AngularVelocityMax = 40f,
            Texture = App.I.Art.UiTexture("spark"),
        };
    }
}
