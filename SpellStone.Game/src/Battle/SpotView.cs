/*
 * Shows a build spot whose rune fades toward full alpha when Selected, a pulse around 0.55 when
 * Glow, and 0.08 otherwise. A selected spot also pulses its scale by 2%.
 */
using Godot;

namespace SpellStone.Game.Battle;

public partial class SpotView : Node2D
{
    private Sprite2D rune;
    private float time;
    public bool Glow { get; set; }
    public bool Selected { get; set; }

    public void Build()
    {
        AddChild(App.I.Art.Sprite("spot"));
        rune = App.I.Art.Sprite("spot_rune");
        rune.Position = new Vector2(0, -2);
        rune.Scale = new Vector2(rune.Scale.X, rune.Scale.Y * 0.6f);
        AddChild(rune);
    }

    public override void _Process(double delta)
    {
        time += (float)delta;
        float target = Selected ? 1f : (Glow ? 0.55f + Mathf.Sin(time * 3) * 0.25f : 0.08f);
        rune.Modulate = new Color(0.62f, 0.92f, 1f,
            Mathf.Lerp(rune.Modulate.A, target, 0.2f));
        Scale = Selected ? Vector2.One * (1f + Mathf.Sin(time * 6) * 0.02f) : Vector2.One;
    }
}
