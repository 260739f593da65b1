/*
 * Shows every upgrade line as a row of rank nodes beside a detail panel for the selected node, and
 * lets the player learn, select or reset upgrades. The selected line and rank are shared state:
 * tapping a node changes them, and Buy and ShowDetail read them. Refresh rebuilds every row from
 * the profile's current progression and then calls ShowDetail. So any change to selection,
 * purchases or a reset is followed by Refresh. StateOf sorts each node into one of five states,
 * and that state drives its shading, badge, status text and the Learn button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Meta;
using SpellStone.Sim.Data;
using SpellStone.Game.Ui;

namespace SpellStone.Game.Rooms;

public partial class UpgradesRoom : RoomPanel
{
    Label upgradePoints;
    /// <summary>
    /// Keyed by (line, rank index). Refresh clears and refills it, so entries always point at the
    /// newest buttons, which Buy needs when it celebrates after rebuilding.
    /// </summary>
    readonly Dictionary<(UpgradeLine, int), Control> nodes = new();
    VBoxContainer rows;
    Control detailIcon;
    Label detailKicker, detailTitle, detailBody, detailStatus;
    Button buy;
    /// <summary>
    /// If _Ready finds no line the player can buy, these keep the enum's default value and rank 0.
    /// </summary>
    UpgradeLine selected;
    int selectedRank;

    /// <summary>
    /// Any line not listed explicitly falls through to "call_to_arms".
    /// </summary>
    static string Key(UpgradeLine line) => line switch { UpgradeLine.Ranged => "ranged", UpgradeLine.Troops => "troops",
        UpgradeLine.Mage => "mage", UpgradeLine.Artillery => "artillery", UpgradeLine.Meteor => "meteor", _ => "call_to_arms" };
    static string IconFor(UpgradeLine line) => $"upgrade_{Key(line)}";
    /// <summary>
    /// Art names are one-based. Rank 0 of the mage line checks "icon_skill_mage_1" and returns
    /// "skill_mage_1". When that art is absent it falls back to the line's generic icon.
    /// </summary>
    static string SkillIcon(UpgradeLine line, int rank) =>
        App.I.Art.Has($"icon_skill_{Key(line)}_{rank + 1}") ? $"skill_{Key(line)}_{rank + 1}" : IconFor(line);

    public override void _Ready()
    {
        BuildFrame("Upgrades");
        Header.AddChild(UiKit.Button("Reset", ButtonStyle.Stone, new Vector2(150, 64), Reset));
        // The Reset button was just appended as the last child; this moves it to child index 2.
        // The next two lines do the same for the point counter at index 3.
        Header.MoveChild(Header.GetChild(Header.GetChildCount() - 1), 2);
        Header.AddChild(UpgradePointCounter(0, out upgradePoints));
        Header.MoveChild(Header.GetChild(Header.GetChildCount() - 1), 3);

        var split = UiKit.HBox(18);
        split.SizeFlagsVertical = SizeFlags.ExpandFill;
        rows = UiKit.VBox(8, align: BoxContainer.AlignmentMode.Center);
        rows.SizeFlagsHorizontal = SizeFlags.Fill;
        split.AddChild(rows);

        var detailPanel = UiKit.Panel(PanelStyle.Dark);
        // The widest rank name is measured at the title label's 32 px size. The panel's minimum
        // width becomes that plus 64, but never below 470, so switching selection never resizes
        // it. A widest name of 500 gives 564.
        float maxName = Catalog.UpgradeLines.SelectMany(l => l.Ranks.Select(r => UiKit.TitleFont
            .GetStringSize(r.Name, HorizontalAlignment.Left, -1f, 32).X)).Max();
        detailPanel.CustomMinimumSize = new(Math.Max(470, maxName + 64), 0);
        detailPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var detail = UiKit.VBox(6, align: BoxContainer.AlignmentMode.Center);
        var iconCenter = new CenterContainer { CustomMinimumSize = new Vector2(0, 150) };
        detailIcon = new Control { CustomMinimumSize = new Vector2(140, 140) };
        iconCenter.AddChild(detailIcon);
        detail.AddChild(iconCenter);
        detailKicker = UiKit.Label("", 18, new Color("c9b08a"), UiKit.HeavyFont);
        detailTitle = UiKit.Label("", 32, UiKit.Gold, UiKit.TitleFont, 6, UiKit.Ink);
        detailBody = UiKit.Label("", 22, UiKit.Cream);
        detailBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        detailBody.CustomMinimumSize = new Vector2(320, 0);
        detailBody.SizeFlagsVertical = SizeFlags.ExpandFill;
        detailStatus = UiKit.Label("", 22, UiKit.Gold, UiKit.HeavyFont);
        buy = UiKit.Button("Learn", ButtonStyle.Gold, new Vector2(300, 72), Buy, 30);
        buy.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        detail.AddChild(detailKicker);
        detail.AddChild(detailTitle);
        detail.AddChild(detailBody);
        detail.AddChild(detailStatus);
        detail.AddChild(buy);
        detailPanel.AddChild(detail);
        split.AddChild(detailPanel);
        Body.AddChild(split);
        var banked = UiKit.Label($"Earn campaign stars and clear new maps for upgrade points. Full mastery opens after map {Catalog.Levels.Count}.",
            18, UiKit.Ink);
        banked.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        Body.AddChild(banked);

        // Preselects the first line that has a buyable rank. Its current rank count is exactly the
        // index of the next unowned rank.
        var first = Catalog.UpgradeLines.FirstOrDefault(l => Progression.CanBuyUpgrade(Profile, Catalog, l.Id));
        if (first != null)
        {
            selected = first.Id;
            selectedRank = Progression.UpgradeRank(Profile, first.Id);
        }
        Refresh();
    }

    enum SkillState { Owned, Available, Unaffordable, Later, LineLocked }

    void Reset()
    {
        // If the points spent fit within the points earned, the respec happens at once. Otherwise
        // a confirmation modal appears. For example, earning 10 but having spent 12 shows the
        // modal, which quotes 10 points.
        int grant = Progression.UpgradePointsEarned(Profile, Catalog);
        if (Progression.UpgradePointsSpent(Profile, Catalog) <= grant)
        {
            Progression.RespecUpgrades(Profile);
            App.Audio.Play("page");
            Refresh();
            return;
        }

        // Never silently retract progression the player earned under the
        // prior economy; ask before stranding upgrades above the new budget.
        var modal = Modal.Create(this, "Reset Upgrades?", PanelStyle.Parchment, 560);
        var msg = UiKit.Label($"Your existing upgrades exceed the new campaign point budget. Resetting gives you {grant} points; clear more maps to relearn every skill.",
            24, UiKit.Ink);
        msg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        msg.CustomMinimumSize = new Vector2(500, 0);
        modal.Content.AddChild(msg);
        // Cancelling and "Keep Upgrades" both just close the modal and leave the profile
        // untouched.
        modal.OnCancel = modal.Close;
        modal.ButtonRow(
            UiKit.Button("Keep Upgrades", ButtonStyle.Green, new Vector2(240, 72), modal.Close),
            UiKit.Button("Reset", ButtonStyle.Stone, new Vector2(180, 72), () => { modal.Close(); Progression.RespecUpgrades(Profile); App.Audio.Play("page"); Refresh(); }));
    }

    /// <summary>
    /// Line locking is checked first and overrides everything else. With 2 ranks owned, ranks 0 and
    /// 1 are Owned and rank 3 onward is Later. Rank 2 is Available or Unaffordable, depending on
    /// CanBuyUpgrade.
    /// </summary>
    SkillState StateOf(UpgradeLineDef line, int rank, int highest)
    {
        if (line.IntroducedAtLevel > highest) return SkillState.LineLocked;
        int owned = Progression.UpgradeRank(Profile, line.Id);
        if (rank < owned) return SkillState.Owned;
        if (rank > owned) return SkillState.Later;
        return Progression.CanBuyUpgrade(Profile, Catalog, line.Id) ? SkillState.Available : SkillState.Unaffordable;
    }

    /// <summary>
    /// Returns the highest unlocked map number, scanning every map rather than stopping at the
    /// first locked one. It returns 0 when none is unlocked, and then every line introduced after
    /// map 0 counts as locked.
    /// </summary>
    int HighestUnlocked => Enumerable.Range(1, Catalog.Levels.Count).LastOrDefault(i => Progression.IsUnlocked(Profile, Catalog, i));

    void Buy()
    {
        // A purchase is only attempted when the selection is exactly the next unowned rank, and
        // BuyUpgrade's result decides success. Anything else plays the error sound.
        if (selectedRank == Progression.UpgradeRank(Profile, selected) && Progression.BuyUpgrade(Profile, Catalog, selected))
        {
            App.Audio.Play("upgrade");
            int bought = selectedRank;
            // Advances the selection to the following rank unless the last rank was bought. With a
            // max rank of 4, buying rank 2 selects 3, while buying rank 3 stays on 3, which now
            // shows as Owned.
            if (selectedRank < Catalog.MaxRank - 1) selectedRank++;
            Refresh();
            // Refresh replaced every button, so the freshly built node for the bought rank is
            // looked up before the effect plays.
            if (nodes.TryGetValue((selected, bought), out var node)) Celebrate(node);
        }
        else App.Audio.Play("error");
    }

    /// <summary>
    /// Adds a glow 2.2 times the node's width, centred on it, which fades out while scaling from
    /// 0.6 to 1.4 over 0.6 s and is then freed. It also adds a one-shot spark burst at the centre
    /// and pops the node. Both effects are children of the node and go away with it on the next
    /// Refresh.
    /// </summary>
    void Celebrate(Control node)
    {
        var size = node.Size;
        var flash = UiKit.Icon("glow", size.X * 2.2f);
        flash.Position = size / 2 - flash.Size / 2;
        flash.Modulate = new Color(1f, 0.9f, 0.5f, 0.9f);
        node.AddChild(flash);
        var tw = flash.CreateTween().SetParallel();
        tw.TweenProperty(flash, "modulate:a", 0.0f, 0.6);
        tw.TweenProperty(flash, "scale", Vector2.One * 1.4f, 0.6).From(Vector2.One * 0.6f);
        tw.Chain().TweenCallback(Callable.From(flash.QueueFree));
        var burst = new CpuParticles2D
        {
            Position = size / 2, Emitting = true, OneShot = true, Explosiveness = 0.95f, Amount = 22,
            Lifetime = 0.7, Texture = App.Art.Texture("spark", 1.5f), Spread = 180, InitialVelocityMin = 80, InitialVelocityMax = 170,
            Gravity = new Vector2(0, 120), ScaleAmountMin = 0.12f, ScaleAmountMax = 0.24f, Color = new Color(1f, 0.85f, 0.4f)
        };
        node.AddChild(burst);
        UiKit.PopIn(node, 0f, 0.45f);
    }

    void Refresh()
    {
        // Shows the mastery message instead of a number once every upgrade is mastered.
        upgradePoints.Text = Progression.AllUpgradesMastered(Profile, Catalog)
            ? "All upgrades mastered"
            : Progression.UpgradePointsAvailable(Profile, Catalog).ToString();
        // Rows are rebuilt from scratch each time rather than updated in place.
        foreach (var child in rows.GetChildren()) child.QueueFree();
        nodes.Clear();
        int highest = HighestUnlocked;
        float size = UiKit.Touch(84);
        foreach (var line in Catalog.UpgradeLines)
        {
            int rank = Progression.UpgradeRank(Profile, line.Id);
            // Uses the same test as StateOf's LineLocked check, so the row label and the nodes
            // agree.
            bool locked = line.IntroducedAtLevel > highest;

            var row = UiKit.HBox();
            var lineLabel = UiKit.HBox(10);
            lineLabel.CustomMinimumSize = new Vector2(250, size);
            var mark = UiKit.Icon(IconFor(line.Id), size * 0.82f);
            mark.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            if (locked) mark.Material = Grey(0.9f, 0.35f);
            lineLabel.AddChild(mark);
            var text = UiKit.VBox(align: BoxContainer.AlignmentMode.Center);
            text.AddChild(UiKit.Label(line.Name, 26, locked ? UiKit.Dim : UiKit.Ink, UiKit.HeavyFont, 0, null, HorizontalAlignment.Left));
            // Locked lines show their unlock map, full lines show "Mastered" in dark gold, and the
            // rest show, for example, "2 / 4 learned".
            text.AddChild(UiKit.Label(locked ? $"Unlocks at map {line.IntroducedAtLevel}" : rank >= Catalog.MaxRank ? "Mastered" : $"{rank} / {Catalog.MaxRank} learned",
                18, rank >= Catalog.MaxRank ? UiKit.GoldDark : UiKit.Dim, UiKit.HeavyFont, 0, null, HorizontalAlignment.Left));
            lineLabel.AddChild(text);
            row.AddChild(lineLabel);

            // A locked line reports 0 learned to the path, whatever rank the profile holds.
            var path = new SkillPath { Learned = locked ? 0 : rank, Locked = locked, SizeFlagsHorizontal = SizeFlags.ExpandFill };
            row.AddChild(path);
            for (int rankIndex = 0; rankIndex < Catalog.MaxRank; rankIndex++)
            {
                // Expanding spacers that ignore the mouse go between the nodes, so N ranks get N−1
                // gaps spread across the path.
                if (rankIndex > 0) path.AddChild(new Control { CustomMinimumSize = new Vector2(18, 0), SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore });
                var lineId = line.Id;
                // The for-loop variable is shared across iterations, so it is copied before the
                // tap closure captures it.
                int index = rankIndex;
                // The first tap on a node selects it. A second tap on the selected node buys it if
                // its state, recomputed at tap time, is Available. Otherwise the tap just
                // reselects and refreshes.
                var node = SkillNode(line, rankIndex, StateOf(line, rankIndex, highest), size, selected == line.Id && selectedRank == rankIndex,
                    () => { if (selected == lineId && selectedRank == index && StateOf(Catalog.UpgradeLine(lineId), index, HighestUnlocked) == SkillState.Available) Buy(); else { selected = lineId; selectedRank = index; App.Audio.Play("click"); Refresh(); } });
                nodes[(line.Id, rankIndex)] = node;
                path.AddChild(node);
            }
            rows.AddChild(row);
        }
        ShowDetail();
    }

    /// <summary>
    /// Each call builds a separate material, so the grey and dim parameters on one node never
    /// affect another.
    /// </summary>
    static ShaderMaterial Grey(float grey, float dim)
    {
        // Red reads as bloodstone; desaturation and dimming preserve the
        // original tint so locked ranks still say which ability they mean.
        var material = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/skill_state.gdshader") };
        material.SetShaderParameter("grey", grey);
        material.SetShaderParameter("dim", dim);
        return material;
    }

    /// <summary>
    /// The button's own styleboxes are emptied for every state, so only its children are drawn.
    /// Later children draw above earlier ones in this order: the pulsing availability glow, the
    /// selection glow and rings, the icon, then the badge or price tag.
    /// </summary>
    Control SkillNode(UpgradeLineDef line, int rank, SkillState state, float size, bool isSelected, Action onTap)
    {
        float iconSize = size * 0.82f;
        // Centres the icon inside the button. A size of 84 gives a 68.88 icon with an offset of
        // 7.56 on each side.
        var offset = Vector2.One * ((size - iconSize) / 2);
        var b = new Button { CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = SizeFlags.ShrinkCenter, TooltipText = line.Ranks[rank].Name };
        foreach (var themeState in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            b.AddThemeStyleboxOverride(themeState, new StyleBoxEmpty());
        KeyboardFocus.Enable(b, size / 2, drawOver: false);
        if (state == SkillState.Available)
        {
            var affordable = UiKit.Icon("glow", iconSize * 1.7f);
            affordable.Position = new Vector2(size, size) / 2 - affordable.Size / 2;
            affordable.Modulate = new Color(1f, 0.82f, 0.35f, 0.75f);
            affordable.MouseFilter = Control.MouseFilterEnum.Ignore;
            b.AddChild(affordable);
            // Loops forever, easing the glow's alpha between 0.3 and 0.8 over 0.9 s in each
            // direction.
            var tw = affordable.CreateTween().SetLoops();
            tw.TweenProperty(affordable, "modulate:a", 0.3f, 0.9).SetTrans(Tween.TransitionType.Sine);
            tw.TweenProperty(affordable, "modulate:a", 0.8f, 0.9).SetTrans(Tween.TransitionType.Sine);
        }
        if (isSelected)
        {
            var soft = UiKit.Icon("glow", iconSize * 1.9f);
            soft.Position = new Vector2(size, size) / 2 - soft.Size / 2;
            soft.Modulate = new Color(1f, 0.95f, 0.75f, 0.55f);
            soft.MouseFilter = Control.MouseFilterEnum.Ignore;
            b.AddChild(soft);
            var gold = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore,
                Position = offset - Vector2.One * 5, Size = Vector2.One * (iconSize + 10) };
            // A corner radius of half the ring's side turns the border into a circle. The gold
            // ring sits 5 px outside the icon and the dark ring 1 px outside it.
            var gs = UiKit.Flat(Colors.Transparent, new Color("b8893b"), 5, (int)(iconSize / 2 + 5));
            gs.DrawCenter = false; gold.AddThemeStyleboxOverride("panel", gs); b.AddChild(gold);
            var dark = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore,
                Position = offset - Vector2.One, Size = Vector2.One * (iconSize + 2) };
            var ds = UiKit.Flat(Colors.Transparent, new Color("5a3510"), 3, (int)(iconSize / 2 + 1));
            ds.DrawCenter = false; dark.AddThemeStyleboxOverride("panel", ds); b.AddChild(dark);
        }
        var icon = UiKit.Icon(SkillIcon(line.Id, rank), iconSize);
        icon.Position = offset;
        icon.Material = state switch
        {
            // One shared treatment for every unavailable node keeps the tree
            // in the same muted family. Red tells the player why something is
            // off, while dimming and desaturation keep it secondary.
            SkillState.Later => Grey(0.8f, 0.08f),
            SkillState.LineLocked => Grey(1.0f, 0.3f),
            // Keep a requirement readable, but make it clearly unavailable.
            SkillState.Unaffordable => Grey(0.1f, 0.06f),
            _ => null
        };
        b.AddChild(icon);
        // The cost is read for every state, even those that show no price.
        int cost = line.Costs[rank];
        switch (state)
        {
            case SkillState.Owned:
                var check = UiKit.Icon("check", iconSize * 0.36f);
                check.Position = offset + new Vector2(iconSize * 0.66f, iconSize * 0.62f);
                b.AddChild(check);
                break;
            case SkillState.Available:
            case SkillState.Unaffordable:
                // Affordable ranks get a gold price and unaffordable ones a salmon price. Later
                // ranks get a padlock plus a muted tag, Owned ranks a check mark, and locked lines
                // nothing extra.
                b.AddChild(PriceTag(cost, state == SkillState.Available ? UiKit.Gold : new Color("ff8a7a"), size));
                break;
            case SkillState.Later:
                var padlock = UiKit.Icon("lock", iconSize * 0.36f);
                padlock.Position = offset + new Vector2(iconSize * 0.32f, iconSize * 0.30f);
                padlock.Modulate = new Color(1f, 1f, 1f, 0.85f);
                b.AddChild(padlock);
                b.AddChild(PriceTag(cost, new Color("c9b8a0"), size));
                break;
        }
        // Puts the pivot at the centre so any scaling of the button grows it about its middle
        // rather than its top-left corner.
        b.PivotOffset = new Vector2(size, size) / 2;
        Tween hover = null;
        // Scaling rings made the tree look as if they were spinning. A short
        // brightness pulse keeps tap feedback without looking like a revolver.
        void Tint(bool on)
        {
            // The previous hover tween is killed so that quickly moving in and out never leaves
            // two tweens fighting over modulate.
            hover?.Kill();
            hover = b.CreateTween().SetTrans(Tween.TransitionType.Sine);
            hover.TweenProperty(b, "modulate", on ? new Color(1.10f, 1.08f, 1.03f, 1f) : Colors.White, 0.12);
        }
        b.MouseEntered += () => Tint(true); b.MouseExited += () => Tint(false);
        b.Pressed += onTap;
        return b;
    }

    /// <summary>
    /// The tag's size is only known once it is in the tree, so it positions itself on Ready. It is
    /// centred horizontally and sits flush with the node's bottom edge. With size 84 and a 40×24
    /// tag, it lands at (22, 60).
    /// </summary>
    static Control PriceTag(int cost, Color color, float size)
    {
        var tag = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var style = UiKit.Flat(new Color(0.10f, 0.06f, 0.04f, 0.9f), new Color(0.85f, 0.65f, 0.30f, 1f), 2, 12);
        style.ContentMarginLeft = style.ContentMarginRight = 6;
        tag.AddThemeStyleboxOverride("panel", style);
        var row = UiKit.HBox(2);
        row.AddChild(UiKit.Icon("star", size * 0.24f));
        row.AddChild(UiKit.Label(cost.ToString(), (int)(size * 0.26f), color, UiKit.HeavyFont, 4, UiKit.Ink, HorizontalAlignment.Left));
        tag.AddChild(row);
        tag.Ready += () => tag.Position = new Vector2(size / 2 - tag.Size.X / 2, size - tag.Size.Y);
        return tag;
    }

    void ShowDetail()
    {
        // Reads the shared selection, so callers must set selected and selectedRank to a valid
        // line and rank first.
        var line = Catalog.UpgradeLine(selected);
        int owned = Progression.UpgradeRank(Profile, selected);
        var rank = line.Ranks[selectedRank];
        var state = StateOf(line, selectedRank, HighestUnlocked);
        foreach (var child in detailIcon.GetChildren()) child.QueueFree();
        var icon = UiKit.Icon(SkillIcon(selected, selectedRank), 140);
        // Unlike the tree nodes, an Unaffordable rank keeps full colour here, and only Later and
        // LineLocked ranks are greyed.
        icon.Material = state is SkillState.Later ? Grey(0.8f, 0.08f) : state == SkillState.LineLocked ? Grey(1f, 0.3f) : null;
        detailIcon.AddChild(icon);
        detailKicker.Text = $"{line.Name.ToUpperInvariant()}  ·  RANK {selectedRank + 1} OF {Catalog.MaxRank}";
        detailTitle.Text = rank.Name;
        detailBody.Text = rank.Description;
        int cost = line.Costs[selectedRank];
        // A cost of 1 reads "1 star" and a cost of 3 reads "3 stars".
        var costText = $"{cost} star{(cost == 1 ? "" : "s")}";
        (detailStatus.Text, detailStatus.Modulate) = state switch
        {
            SkillState.Owned => ("✓ Learned", new Color(0.55f, 0.90f, 0.50f)),
            SkillState.Available => ("Learn for " + costText, Colors.White),
            SkillState.Unaffordable => ($"Needs {costText}, you have {Progression.UpgradePointsAvailable(Profile, Catalog)}", new Color(1f, 0.6f, 0.5f)),
            SkillState.Later => ("First learn " + line.Ranks[owned].Name, new Color(0.8f, 0.75f, 0.68f)),
            _ => ($"Unlocks at map {line.IntroducedAtLevel}", new Color(0.8f, 0.75f, 0.68f))
        };
        // The button only shows for the next learnable rank, and it is clickable only when that
        // rank is affordable.
        buy.Visible = state is SkillState.Available or SkillState.Unaffordable;
        buy.Disabled = state != SkillState.Available;
        buy.Text = state == SkillState.Available ? "Learn" : "Need more stars";
    }
}
