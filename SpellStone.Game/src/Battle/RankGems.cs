/*
 * Draws a row of diamond gems, one per rank, with the first Filled gems in gold and the rest in
 * dark browns. The minimum size matches the drawn row, so containers reserve exactly the gem
 * strip.
 */
using Godot;
using UiKit = SpellStone.Game.Ui.UiKit;

namespace SpellStone.Game.Battle;

/// Five gem diamonds showing rank: empty slots darker, filled ones gold.
public partial class RankGems : Control
{
    public int Ranks { get; set; } = 5;
    public int Filled { get; set; }
    /// <summary>
    /// Gem is the width of each slot and Gap the space between slots, both in pixels.
    /// </summary>
    private const float Gem = 15, Gap = 5;

    /// <summary>
    /// With 2px padding per side, the default 5 ranks need 5·15 + 4·5 + 4 = 99 by 19 pixels.
    /// </summary>
    public override Vector2 _GetMinimumSize() => new(Ranks * Gem + (Ranks - 1) * Gap + 4, Gem + 4);

    public override void _Draw()
    {
        for (int i = 0; i < Ranks; i++)
        {
            // Each center steps 20px to the right, starting 9.5px in from both edges.
            var c = new Vector2(Gem / 2 + 2 + i * (Gem + Gap), Gem / 2 + 2);
            // The sides sit at 0.82 of the vertical half-height, which makes the diamond slightly
            // narrow.
            Vector2[] Diamond(float s) => new[] { c + new Vector2(0, -s), c + new Vector2(s * .82f, 0), c + new Vector2(0, s), c + new Vector2(-s * .82f, 0) };
            // The larger ink diamond drawn first shows as a 2px outline around the inner shapes.
            DrawColoredPolygon(Diamond(9f), UiKit.Ink);
            if (i < Filled)
            {
                // Chunky candy gem: goldDark rim, gold facet, white shine.
                DrawColoredPolygon(Diamond(7), UiKit.GoldDark);
                // -5.74 equals 0.82·7, which is the left corner of the size-7 diamond, so the gold
                // facet fills the top-left face.
                DrawColoredPolygon(new[] { c + new Vector2(0, -7), c + new Vector2(3, 0), c, c + new Vector2(-5.74f, 0) }, UiKit.Gold);
                DrawColoredPolygon(new[] { c + new Vector2(-1.5f, -4.2f), c + new Vector2(.5f, -2.7f), c + new Vector2(-1.5f, -1.2f) }, new Color(1, 1, .9f, .9f));
            }
            else
            {
                // Empty slots nest two darker diamonds to suggest a hollow socket.
                DrawColoredPolygon(Diamond(7), new Color("5a3d2c"));
                DrawColoredPolygon(Diamond(4.5f), new Color("3e2a1f"));
            }
        }
    }
}
