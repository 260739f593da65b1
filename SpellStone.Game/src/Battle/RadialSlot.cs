/*
 * Builds a square, tappable radial-menu control with a rounded background, an icon whose size and
 * placement depend on its kind, an optional price pill and an optional corner badge. Setup must
 * run before Armed is set or SetAffordable is called, because both restyle the background panel
 * and icon that Setup creates. The armed and enabled flags both feed Style, so every change to
 * either re-applies it. A left-button release raises Tapped.
 */
using Godot;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Battle;

/// <summary>A radial item: circular icon badge with an optional gold price and badge.</summary>
public partial class RadialSlot : Control
{
    public string Key { get; set; } = "";
    public int? Price { get; set; }
    public event Action? Tapped;
    private Panel bg = null!;
    private TextureRect icon = null!;
    private Label? priceLabel;
    private bool armed;
    public bool Armed { get => armed; set { armed = value; bg.AddThemeStyleboxOverride("panel", Style()); } }
    private float size;
    private bool enabled = true;
    /// <summary>
    /// The corner radius is half the side, which makes the panel a circle; for example, size 96
    /// gives radius 48. When armed, the fill, gold border and 6px width replace the enabled or
    /// disabled look.
    /// </summary>
    private StyleBoxFlat Style() => UiKit.Flat(
        armed ? new Color("5a4020") : new Color(0.16f, 0.12f, 0.09f, 0.96f),
        armed ? UiKit.Gold : (enabled ? new Color("c9a24a") : new Color("6a5a4a")),
        armed ? 6 : 4, (int)(size / 2f), 0, new Color(0f, 0f, 0f, 0.45f), 8, new Vector2(0f, 4f));

    public void Setup(string iconName, float s, int? price, bool isEnabled, bool refund, string? badge)
    {
        size = s; enabled = isEnabled;
        CustomMinimumSize = Size = new Vector2(s, s);
        MouseFilter = MouseFilterEnum.Stop;
        bg = new Panel { MouseFilter = MouseFilterEnum.Ignore, Size = Size };
        bg.AddThemeStyleboxOverride("panel", Style());
        AddChild(bg);
        // tower icon from Art when buildable/category
        string? towerArt = iconName switch
        { "cat_ranged" => "tower_archer_1", "cat_troops" => "tower_militia_1", "cat_mage" => "tower_fire_1",
          "cat_artillery" => "tower_thrower_1", _ => iconName.StartsWith("build_") ? "tower_" + iconName[6..] + "_1" : null };
        // If the mapped art name is not in Art, it is dropped and the raw icon name is used
        // instead.
        if (towerArt != null && !App.I.Art.Has(towerArt)) towerArt = null;
        // A "build_" name still counts as a building when its tower art is missing, so it keeps
        // the larger scale.
        bool isBuilding = towerArt != null || iconName.StartsWith("build_");
        bool isActionIcon = iconName is "upgrade" or "sell" or "rally" or "info";
        // With tower art and s = 100, the icon is 72px, placed at (14, 10).
        var iconScale = towerArt != null ? 0.72f : isBuilding ? 0.86f : isActionIcon ? 0.78f : 0.62f;
        icon = UiKit.Icon(towerArt ?? iconName, s * iconScale);
        // In the generic case the icon is centred horizontally and lifted 4% of the side; for
        // example, scale 0.62 and s = 100 gives (19, 15).
        icon.Position = towerArt != null ? new Vector2(s * 0.14f, s * 0.1f)
            : isBuilding ? new Vector2(s * 0.07f, s * 0.01f) : new Vector2(s * (1 - iconScale) / 2, s * ((1 - iconScale) / 2 - 0.04f));
        icon.Modulate = isEnabled ? Colors.White : new Color(0.55f, 0.5f, 0.45f, 1f);
        AddChild(icon);
        if (price != null)
        {
            var pill = UiKit.Panel(PanelStyle.Dark);
            pill.MouseFilter = MouseFilterEnum.Ignore;                  // text area doesn't swallow clicks
            var ps = pill.GetThemeStylebox("panel") as StyleBoxFlat;
            // Zero vertical margins keep the price pill thin.
            if (ps != null) { ps.ContentMarginLeft = ps.ContentMarginRight = 8; ps.ContentMarginTop = ps.ContentMarginBottom = 0; }
            var h = UiKit.HBox(2, BoxContainer.AlignmentMode.Begin);
            h.AddChild(UiKit.Icon("coin", 22));
            // Refunds get a "+" prefix and stay gold even when the slot is disabled.
            priceLabel = UiKit.Label(($"{(refund ? "+" : "")}{price}"), 22, isEnabled || refund ? UiKit.Gold : UiKit.Red, UiKit.HeavyFont);
            h.AddChild(priceLabel);
            pill.AddChild(h);
            AddChild(pill);
            // The pill hangs over the bottom edge, 14px above it.
            pill.Position = new Vector2(s * 0.5f - 38, s - 14);
        }
        if (badge != null)
        {
            var b = UiKit.Label(badge, 20, UiKit.Ink, UiKit.HeavyFont);
            // The badge sits over the top-right corner, slightly past the edges.
            var badgePanel = new Panel { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(28, 28),
                Position = new Vector2(s - 26, -2) };
            badgePanel.AddThemeStyleboxOverride("panel", UiKit.Flat(UiKit.Gold, UiKit.Ink, 3, 14));
            b.Position = new Vector2(8, -2);
            badgePanel.AddChild(b);
            AddChild(badgePanel);
        }
    }
    public void SetAffordable(bool affordable)
    {
        // The early return avoids restyling and replaying the pop when nothing changed.
        if (affordable == enabled) return;
        enabled = affordable;
        icon.Modulate = affordable ? Colors.White : new Color(0.55f, 0.5f, 0.45f, 1f);
        priceLabel?.AddThemeColorOverride("font_color", affordable ? UiKit.Gold : UiKit.Red);
        bg.AddThemeStyleboxOverride("panel", Style());
        if (affordable) UiKit.PopIn(this, 0f, 0.25f);          // brief pop when it becomes buildable
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // Both press and release are consumed so neither reaches controls underneath; only the
            // release fires Tapped.
            AcceptEvent();
            if (!mb.Pressed) Tapped?.Invoke();
        }
    }
}
