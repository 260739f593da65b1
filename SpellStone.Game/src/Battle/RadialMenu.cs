using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using SpellStone.Sim.Data;
using SpellStone.Sim.Battle;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Battle;

/// <summary>Context menu around a tower spot: categories → subtype → build, or the actions of the
/// tower standing there. Every slot is tapped once to arm (showing its info) and again to confirm.</summary>
public partial class RadialMenu : Control
{
    public int Spot { get; private set; } = -1;
    public bool IsOpen => Spot >= 0;
    public event Action<string> Build;
    public event Action Upgrade, Sell, Thaw, Rally;
    /// <summary>Asks the game to preview a tower id at a tier (null clears the preview).</summary>
    public event Action<string, int> Preview;

    private BattleSim sim;
    private Control ring;                       // holds the pie section controls
    private PanelContainer info;                // stats + cost, floating beside the menu
    private Label infoTitle;
    private Label infoBody;
    private HBoxContainer infoTags;
    private string armed;                       // the pie section tapped once: tap again to confirm
    private Vector2 center;

    private float Radius => UiKit.Touch(84f) * 1.25f;   // the pie, 25% bigger than a button
    private float ButtonSize => UiKit.Touch(84f);

    public void Init(BattleSim battle)
    {
        sim = battle;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;       // the slots take the taps themselves

        ring = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(ring);

        // Info panel: wide for touch, floated past the pie
        info = UiKit.Panel(PanelStyle.Dark);
        info.MouseFilter = MouseFilterEnum.Ignore;
        info.Visible = false;
        var iv = UiKit.VBox(4);
        infoTitle = UiKit.Label("", 26, UiKit.Gold, UiKit.HeavyFont);
        infoBody = UiKit.Label("", 20, UiKit.Cream);
        infoBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        infoBody.CustomMinimumSize = new Vector2(300, 0);
        infoTags = UiKit.HBox(8);
        iv.AddChild(infoTitle); iv.AddChild(infoBody); iv.AddChild(infoTags);
        info.AddChild(iv);
        AddChild(info);

        Visible = false;
    }

    public void Open(int spot, Vector2 screenPos)
    {
        // A tower that is still chilling can't be opened.
        var tower = sim.TowerAt(spot);
        if (tower?.Chilling == true) return;
        Spot = spot;
        Visible = true;
        armed = null;
        var view = GetViewportRect().Size;
        float pad = Radius + ButtonSize * 0.75f;
        center = new Vector2(Math.Clamp(screenPos.X, pad, view.X - pad),
                             Math.Clamp(screenPos.Y, pad, view.Y - pad));
        if (sim.TowerAt(spot) == null) ShowCategories();
        else ShowTowerActions();
        App.I.Audio.Play("pop");
    }

    public void Close()
    {
        if (!IsOpen) return;
        Spot = -1;
        armed = null;
        Visible = false;
        info.Visible = false;
        ClearRing();
        Preview?.Invoke(null, 0);
        Closed?.Invoke();
    }

    public event Action Closed;

    public override void _Process(double delta)
    {
        if (!IsOpen) return;
        // Affordability refreshed live so slots unlock as soon as the gold is there.
        foreach (Node child in ring.GetChildren())
            if (child is RadialSlot slot && slot.Price is int p) slot.SetAffordable(p <= sim.Gold);
    }

    /// <summary>Move the menu to a new screen position, kept inside the view.</summary>
    public void Follow(Vector2 screenPos)
    {
        if (!IsOpen) return;
        var view = GetViewportRect().Size;
        float pad = Radius + ButtonSize * 0.75f;
        center = new Vector2(Math.Clamp(screenPos.X, pad, view.X - pad),
                             Math.Clamp(screenPos.Y, pad, view.Y - pad));
        ring.Position = center;
        PlaceInfo();
    }

    private void ClearRing()
    {
        foreach (Node child in ring.GetChildren()) child.QueueFree();
    }

    private void BeginRing()
    {
        ClearRing();
        ring.Position = center;
        info.Visible = false;
        // Faint ring so the player knows it's interactive
        var backing = new Panel { MouseFilter = MouseFilterEnum.Ignore };
        var style = UiKit.Flat(new Color(0, 0, 0, 0), new Color(1f, 0.85f, 0.5f, 0.8f), 5, (int)Radius);
        backing.AddThemeStyleboxOverride("panel", style);
        backing.Size = new Vector2(Radius * 2, Radius * 2);
        backing.Position = -backing.Size / 2;
        ring.AddChild(backing);
    }

    // ------ levels ------

    private void ShowCategories()
    {
        BeginRing();
        int i = 0;
        foreach (var (cat, img, deg) in Categories)
        {
            var towers = sim.Level.Towers.Where(t => sim.Catalog.Towers[t].Category == cat).ToList();
            var pos = Polar(deg);
            if (towers.Count == 0)
            {
                AddSlot(pos, "lock", null, false, null, i++);
            }
            else if (towers.Count == 1)
            {
                string id = towers[0];
                int cost = sim.BuildCost(id);
                AddSlot(pos, "build_" + id, cost, cost <= sim.Gold, () => Arm("build:" + id, () => Build?.Invoke(id), id), i++);
            }
            else
            {
                // Several towers in this category on this level: drill in
                AddSlot(pos, img, null, true, () => ShowSubtypes(cat, towers), i++, badge: $"{towers.Count}");
            }
        }
    }

    /// <summary>Shows the towers of a category (when there are several) and arms the first one.</summary>
    public void OpenCategoryForShot(TowerCategory cat)
    {
        var towers = sim.Level.Towers.Where(t => sim.Catalog.Towers[t].Category == cat).ToList();
        if (towers.Count > 1) ShowSubtypes(cat, towers);
        if (towers.Count > 0) Arm("build:" + towers[0], () => { }, towers[0]);
    }

    private void ShowSubtypes(TowerCategory cat, List<string> towers)
    {
        BeginRing();
        armed = null;
        int n = towers.Count;
        int first = -90 - (n - 1) * 50;          // spread arc
        for (int i = 0; i < n; i++)
        {
            string id = towers[i];
            int cost = sim.BuildCost(id);
            AddSlot(Polar(first + i * 100), "build_" + id, cost, cost <= sim.Gold, () => Arm("build:" + id, () => Build?.Invoke(id), id), i);
        }
        AddSlot(Vector2.Zero, "back", null, true, ShowCategories, n, small: true);
        App.I.Audio.Play("pop");
    }

    // ------ all-in-one with a tower ------

    private static bool showTowerInfo        // persisted: stays open tower→tower until toggled off
    {
        get => App.I.Settings.ShowTowerInfo;
        set { App.I.Settings.ShowTowerInfo = value; App.I.SaveSettings(); }
    }

    private void ShowTowerActions()
    {
        BeginRing();
        var tower = sim.TowerAt(Spot)!;
        // A frozen tower only offers Thaw.
        if (tower.Frozen)
        {
            int cost = sim.ThawCost(Spot);
            AddSlot(Polar(-90), "thaw", cost, cost <= sim.Gold, () => Arm("thaw", () => Thaw?.Invoke()), 0);
            Preview?.Invoke(tower.Def.Id, tower.Tier);   // preview the tower as it stands
            Arm("thaw", () => Thaw?.Invoke());           // and arm Thaw straight away
            return;
        }
        bool nextTier = sim.CanUpgradeTier(Spot);
        bool hasMore = tower.Tier + 1 < tower.Def.Tiers.Count;
        if (nextTier)
        {
            int cost = sim.UpgradeCost(Spot);
            AddSlot(Polar(-90), "upgrade", cost, cost <= sim.Gold, () => Arm("upgrade", () => Upgrade?.Invoke(), tower.Def.Id, tower.Tier + 1), 0);
        }
        else
        {
            AddSlot(Polar(-90), "lock", null, false, () => ShowInfo(tower.Def, tower.Tier, hasMore ? "Upgrades unlock on a later map" : "Fully upgraded"), 0);
        }
        AddSlot(Polar(90), "sell", sim.SellValue(Spot), true, () => Arm("sell", () => Sell?.Invoke()), 1, refund: true);
        if (tower.Def.Category == TowerCategory.Troops)
        {
            // One tap rallies the troops, then dismisses the menu.
            AddSlot(Polar(180), "rally", null, true, () => { Rally?.Invoke(); Close(); }, 2);
        }
        AddSlot(Polar(0), "info", null, true, () => TowerInfo(tower), 3);  // toggles the info panel

        Preview?.Invoke(tower.Def.Id, tower.Tier);           // preview the tower as it stands
        if (showTowerInfo) ShowInfo(tower.Def, tower.Tier);                 // info persists from the last toggle
    }

    /// <summary>Info slot: disarms a pending confirm, otherwise toggles the persisted info panel.</summary>
    private void TowerInfo(Tower tower)
    {
        App.I.Audio.Play("click");
        if (armed != null)                       // tapped while a confirm is armed: disarm, stay open
        {
            armed = null;
            foreach (Node child in ring.GetChildren())
                if (child is RadialSlot s) s.Armed = false;
            // Back to previewing this tower as it stands
            Preview?.Invoke(tower.Def.Id, tower.Tier);
        }
        else showTowerInfo = !showTowerInfo;     // on → persists into the next tower's menu; off → closes
        if (showTowerInfo) ShowInfo(tower.Def, tower.Tier);
        else info.Visible = false;
    }

    // ------ helpers ------

    private Vector2 Polar(float deg)
    {
        float rad = Mathf.DegToRad(deg);
        return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * Radius;
    }

    /// <summary>Tap once to arm (show info), tap again to confirm.</summary>
    private void Arm(string key, Action confirm, string towerId = null, int tier = 0)
    {
        if (armed == key)
        {
            confirm();
            return;
        }
        armed = key;
        App.I.Audio.Play("click");
        if (towerId != null)                    // preview this slot's tower and show its stats
        {
            Preview?.Invoke(towerId, tier);
            var def = sim.Catalog.Towers[towerId];
            ShowInfo(def, tier);
        }
        else
        {
            var (title, text) = key switch
            {
                "sell" => ("Sell tower?", $"Refunds {sim.SellValue(Spot)} gold. Tap again to confirm."),
                "thaw" => ("Frozen solid!", $"The Ash King's frost holds this tower for {Mathf.Ceil(sim.TowerAt(Spot)?.FrozenTime ?? 0):0}s more. Thaw it now for {sim.ThawCost(Spot)} gold: tap again to confirm."),
                _ => ("", ""),
            };
            infoTitle.Text = title;
            infoBody.Text = text;
            infoTags.Visible = false;
            info.Visible = true;
            PlaceInfo();
        }
        // Highlight the armed slot
        foreach (Node child in ring.GetChildren())
            if (child is RadialSlot s) s.Armed = s.Key == key;
    }

    private void ShowInfo(TowerDef def, int tier, string note = null)
    {
        var tdef = def.Tiers[Math.Min(tier, def.Tiers.Count - 1)];
        var st = sim.StatsOf(def, Math.Min(tier, def.Tiers.Count - 1));
        // When this is the NEXT tier of the tower standing here, show "current → next" per stat so a
        // tapped upgrade states exactly what it buys
        var cur = sim.TowerAt(Spot);
        TowerStats? before = cur != null && cur.Def.Id == def.Id && tier > cur.Tier ? sim.StatsOf(def, cur.Tier) : null;
        infoTitle.Text = tdef.Name;
        var lines = new List<string> { def.Description };
        // "6 → 7"-style change marker — only when `before` is set and the value differs
        static string Change(float after, Func<TowerStats, float> get, string format = "0.#", string suffix = "", TowerStats? b = null)
            => b is TowerStats s && Mathf.Abs(get(s) - after) > 0.001f ? $"{get(s).ToString(format)} → {after.ToString(format)}{suffix}" : after.ToString(format) + suffix;
        if (def.Category == TowerCategory.Troops)
        {
            lines.Add($"Soldiers: {Change(st.SoldierCount, s => s.SoldierCount, "0", b: before)}   Health: {Change(st.SoldierHp, s => s.SoldierHp, b: before)}");
            lines.Add($"Melee: {Change(st.SoldierDamage, s => s.SoldierDamage, b: before)} every {Change(st.SoldierInterval, s => s.SoldierInterval, suffix: "s", b: before)}");
            lines.Add($"Armour: {Change(st.SoldierArmor * 100, s => s.SoldierArmor * 100, "0", "%", before)}   Respawn: {Change(st.Respawn, s => s.Respawn, suffix: "s", b: before)}");
            if (st.ArrowDamage > 0) lines.Add($"Arrows: {Change(st.ArrowDamage, s => s.ArrowDamage, b: before)} every {Change(st.ArrowInterval, s => s.ArrowInterval, suffix: "s", b: before)}   Range: {Change(st.ArrowRange, s => s.ArrowRange, "0", b: before)}");
            if (before != null) lines.Add("Replaces the squad at full health, marching out from the tower.");
        }
        else
        {
            lines.Add($"Damage per hit: {Change(st.Damage, s => s.Damage, b: before)}");
            lines.Add($"Shot interval: {Change(st.Interval, s => s.Interval, "0.##", "s", before)}   Range: {Change(st.Range, s => s.Range, "0", b: before)}");
            if (st.Splash > 0) lines.Add($"Splash radius: {Change(st.Splash, s => s.Splash, "0", b: before)}");
            if (st.Slow > 0) lines.Add($"Slows {Change(st.Slow * 100, s => s.Slow * 100, "0", "%", before)} for {Change(st.SlowSeconds, s => s.SlowSeconds, suffix: "s", b: before)}");
            if (st.BurnDps > 0) lines.Add($"Burn: {Change(st.BurnDps, s => s.BurnDps, b: before)}/s for {Change(st.BurnSeconds, s => s.BurnSeconds, suffix: "s", b: before)}");
            if (st.Chains > 0) lines.Add($"Jumps to {Change(st.Chains, s => s.Chains, "0", "", before)} more foes; −15% damage per jump");
            if (def.Category == TowerCategory.Ranged)
            {
                if (sim.Mods.ArrowPierce > 0) lines.Add($"Ignores {sim.Mods.ArrowPierce * 100:0}% Arrow resistance");
                if (sim.Mods.RangedCritChance > 0) lines.Add($"{sim.Mods.RangedCritChance * 100:0}% chance of double damage");
                if (sim.Mods.RangedVolley) lines.Add("Every eighth shot fires two extra arrows");
            }
            if (def.Category == TowerCategory.Mage && sim.Mods.MageDoubleCast > 0)
                lines.Add($"{sim.Mods.MageDoubleCast * 100:0}% chance to cast twice");
            if (def.Category == TowerCategory.Artillery && sim.Mods.ArtilleryStunChance > 0)
                lines.Add($"{sim.Mods.ArtilleryStunChance * 100:0}% chance to stun for 0.5s");
        }
        if (note != null) lines.Add(note);
        lines.Add(armed != null ? "Tap again to confirm." : "");
        infoBody.Text = string.Join("\n", lines.Where(l => l.Length > 0));
        // Icons: damage type, then target class.
        foreach (var old in infoTags.GetChildren()) old.QueueFree();
        infoTags.Visible = true;
        infoTags.AddChild(UiKit.Icon("dmg_" + def.DamageType.ToString().ToLowerInvariant(), 34));
        infoTags.AddChild(UiKit.Icon("ground", 34));
        if (def.TargetsAir) infoTags.AddChild(UiKit.Icon("air", 34));
        info.Visible = true;
        PlaceInfo();
    }

    private void PlaceInfo()
    {
        if (!info.Visible) return;
        info.ResetSize();
        var view = GetViewportRect().Size;
        var size = info.GetCombinedMinimumSize();
        // Right of the pie if it fits, otherwise to its left
        float right = center.X + Radius + ButtonSize * 0.7f;
        float x = right + size.X < view.X - 12 ? right : center.X - Radius - ButtonSize * 0.7f - size.X;
        info.Position = new Vector2(Math.Clamp(x, 12, view.X - size.X - 12), Math.Clamp(center.Y - size.Y / 2, 12, view.Y - size.Y - 12));
    }

    private static readonly (TowerCategory cat, string img, float deg)[] Categories =
    {
        (TowerCategory.Ranged, "cat_ranged", -135),
        (TowerCategory.Troops, "cat_troops", -45),
        (TowerCategory.Mage, "cat_mage", 45),
        (TowerCategory.Artillery, "cat_artillery", 135),
    };

    private void AddSlot(Vector2 pos, string icon, int? price, bool enabled, Action onTap, int index, string badge = null, bool small = false, bool refund = false)
    {
        float size = small ? ButtonSize * 0.72f : ButtonSize;
        var slot = new RadialSlot();
        slot.Setup(icon, size, price, enabled, refund, badge);
        // The key matches what Arm is called with: upgrade, sell, thaw or build:<id>.
        slot.Key = icon.StartsWith("upgrade") ? "upgrade" : (icon == "sell" || icon == "thaw") ? icon : "build:" + icon.Replace("build_", "");
        slot.Position = pos - new Vector2(size, size) / 2;
        slot.Price = refund ? null : price;
        slot.Tapped += () =>
        {
            if (onTap != null && (slot.Price is not int p || p <= sim.Gold)) onTap();
            else App.I.Audio.Play("error");
        };
        ring.AddChild(slot);
        // Pie rolls out
        slot.PivotOffset = new Vector2(size, size) / 2;
        slot.Scale = Vector2.One * 0.2f;
        var tw = slot.CreateTween();
        tw.TweenInterval(index * 0.03f);
        tw.TweenProperty(slot, "scale", Vector2.One, 0.28f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }
}
