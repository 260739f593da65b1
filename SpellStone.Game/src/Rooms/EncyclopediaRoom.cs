/*
 * Builds a sage's-scroll browser with four tabs, a scrolling list of entries on the left and a
 * scrolling detail page on the right. _Ready builds the layout once and calls Refresh; each tab
 * button sets `tab` and calls Refresh again. Refresh restyles the tabs, empties both columns and
 * refills the list from Catalog or App.Story, showing only what Progression or Profile flags mark
 * as seen, completed or flagged, except consumables, which are always listed. Each entry button
 * carries a callback that clears the page and fills it with details, and the first available entry
 * is opened at once so the page is rarely empty.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Rooms;

/// <summary>The sage's scroll collection: story and discoverable game facts.</summary>
public partial class EncyclopediaRoom : RoomPanel
{
    /// <summary>
    /// Selected tab key; "story", "enemies" and "towers" are matched by name in Refresh, and any
    /// other value falls through to the powers branch.
    /// </summary>
    private string tab = "story";
    /// <summary>
    /// Left list and right detail column, assigned only in _Ready, so Refresh and the Show methods
    /// must not run before it.
    /// </summary>
    private VBoxContainer entries = null!, page = null!;
    /// <summary>
    /// Tab buttons keyed by tab key, so Refresh can paint the selected one gold and the rest stone.
    /// </summary>
    private readonly Dictionary<string, Button> tabs = new();

    public override void _Ready()
    {
        BuildFrame("Sage Scrolls");
        var tabRow = UiKit.HBox(10, BoxContainer.AlignmentMode.Begin);
        // Each foreach iteration gets a fresh `key`, so every button's lambda sets its own tab
        // rather than the last one.
        foreach (var (key, label) in new[] { ("story", "Story"), ("enemies", "Enemies"), ("towers", "Towers"), ("powers", "Powers") })
        {
            tabs[key] = UiKit.Button(label, ButtonStyle.Stone, new Vector2(170, 60), () => { tab = key; Refresh(); }, 24);
            tabRow.AddChild(tabs[key]);
        }
        Header.AddChild(tabRow);
        // Puts the tab row at index 1 among Header's children instead of leaving it last.
        Header.MoveChild(tabRow, 1);

        var split = UiKit.HBox(16, BoxContainer.AlignmentMode.Begin);
        split.SizeFlagsVertical = Control.SizeFlags.Expand | Control.SizeFlags.Fill;
        // A minimum width of 330 fits the 310-wide entry buttons plus the 8-pixel left margin;
        // horizontal scrolling is off, so the list only scrolls vertically.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(330, 0), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        entries = UiKit.VBox(8, BoxContainer.AlignmentMode.Begin);
        var listPad = new MarginContainer();
        listPad.AddThemeConstantOverride("margin_left", 8);
        listPad.AddChild(entries);
        scroll.AddChild(listPad);
        split.AddChild(scroll);
        // The detail column takes all remaining width.
        var right = new ScrollContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        page = UiKit.VBox(10, BoxContainer.AlignmentMode.Begin);
        page.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        var pagePad = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        foreach (var side in new[] { "left", "top", "right", "bottom" })
            pagePad.AddThemeConstantOverride("margin_" + side, 8);
        pagePad.AddChild(page);
        right.AddChild(pagePad);
        split.AddChild(right);
        Body.AddChild(split);
        // The first fill uses the default "story" tab.
        Refresh();
    }

    private void Refresh()
    {
        foreach (var (key, button) in tabs)
            UiKit.StyleButton(button, key == tab ? ButtonStyle.Gold : ButtonStyle.Stone, 22, 24);
        // QueueFree is deferred, so old children are freed at the end of the frame rather than
        // here; the page's are taken out at once, so the hint check below does not count them.
        foreach (Node child in entries.GetChildren()) child.QueueFree();
        foreach (Node child in page.GetChildren()) { page.RemoveChild(child); child.QueueFree(); }
        // Only the first seen entry is opened. Example: enemies A unseen, B and C seen gives A as
        // a disabled "???" (first && seen is false), B opened and `first` cleared, and C listed
        // only.
        bool first = true;
        if (tab == "story") StoryEntries();
        else if (tab == "enemies")
        {
            // First enemy opens by default, like the tower and power tabs.
            foreach (var e in Catalog.EnemyList)
            {
                bool seen = Progression.IsSeen(Profile, "enemy:" + e.Id);
                // A null icon is what AddEntry reads as unseen, giving a disabled button with no
                // callback.
                AddEntry(seen ? e.Name : "???", seen ? e.Id : null, () => ShowEnemy(e), first && seen);
                if (seen) first = false;
            }
        }
        else if (tab == "towers")
        {
            foreach (var t in Catalog.TowerList)
            {
                bool seen = Progression.IsSeen(Profile, "tower:" + t.Id);
                // Prefers the tier-1 tower art when it exists, otherwise falls back to the plain
                // tower id.
                AddEntry(seen ? t.Name : "???", seen ? (App.Art.Has("tower_" + t.Id + "_1") ? "tower_" + t.Id + "_1" : t.Id) : null, () => ShowTower(t), first && seen);
                if (seen) first = false;
            }
        }
        else
        {
            foreach (var p in Catalog.Powerups.Values)
            {
                bool seen = Progression.IsSeen(Profile, "powerup:" + p.Id);
                AddEntry(seen ? p.Name : "???", seen ? p.Id : null, () => ShowPower(p.Name, p.Description, p.Id, $"Cooldown {p.Cooldown:0}s"), first && seen);
                if (seen) first = false;
            }
            // Consumables are not checked against IsSeen; if no powerup was seen, the first
            // consumable is the one opened.
            foreach (var c in Catalog.Consumables)
            {
                AddEntry(c.Name, c.Id, () => ShowPower(c.Name, c.Description, c.Id,
                    $"Alchemist's price: {c.Price} gems"), first);
                first = false;
            }
        }
        // Reached with an empty page when no entry was opened, for example when every enemy is
        // still unseen.
        if (page.GetChildCount() == 0)
            page.AddChild(UiKit.Label("Discover more by playing the campaign.", 26, UiKit.Brown));
    }

    /// <summary>
    /// `icon` doubles as the seen flag: null disables the button, drops its callback and skips the
    /// icon.
    /// </summary>
    private void AddEntry(string name, string? icon, Action show, bool showNow)
    {
        var b = UiKit.Button(name, ButtonStyle.Wood,
            new Vector2(310, 68), icon is null ? null : show, 24);
        b.Alignment = HorizontalAlignment.Left;
        if (icon is not null)
        {
            b.AddThemeConstantOverride("icon_max_width", 48);
            // Uses the "icon_" variant when the art has one, scaled to half the UI scale and
            // capped at 48 pixels wide by the theme override above.
            b.Icon = App.Art.Figure(App.Art.Has("icon_" + icon) ? "icon_" + icon : icon, App.Art.UiScale * 0.5f);
            b.ExpandIcon = true;
        }
        b.Disabled = icon is null;
        entries.AddChild(b);
        // Runs after the button is added, so the page is filled synchronously within Refresh.
        if (showNow) show();
    }

    // === Story side ================================================================
    // The storyline entries live in the same list as everything else, grouped by
    // chapter; interlude (villain monologue) entries hang under their chapter. Nothing
    // is open until it has been reached in the campaign (a chapter opens when the map
    // before its first one is beaten).

    private void StoryEntries()
    {
        StoryData story = App.Story;
        bool open = false;
        // A chapter opens when it is the first one, when the profile carries its "chapter:" flag,
        // or when the map before its first one is completed (FirstLevel 6 opens once map 5 is
        // won).
        for (int c = 0; c < story.Chapters.Count; c++)
        {
            var ch = story.Chapters[c];
            bool chapterOpen = c == 0 || Profile.Flags.Contains($"chapter:{c}") || Progression.IsCompleted(Profile, ch.FirstLevel - 1);
            // Copies the loop counter so the lambda keeps this chapter's index; a captured `c`
            // would read the final count.
            int chapter = c;
            AddStoryEntry(chapterOpen ? Chronicle.Numerals[c] + ". " + ch.Title : "???",
                          chapterOpen, () => ShowChapter(chapter), !open && chapterOpen);
            open |= chapterOpen;
            // Interludes are grouped by the chapter whose level range, inclusive at both ends,
            // contains their After map; one outside every range is never listed.
            foreach (var interlude in story.Interludes.Where(i => i.After >= ch.FirstLevel && i.After <= ch.LastLevel))
            {
                if (Profile.Flags.Contains($"story:{interlude.After}") || Progression.IsCompleted(Profile, interlude.After))
                    AddStoryEntry("   " + interlude.Title, true, () => ShowInterlude(interlude), false, villain: true);
            }
        }
        // The epilogue appears once the map numbered by the level count is completed.
        if (Progression.IsCompleted(Profile, Catalog.Levels.Count))
            AddStoryEntry("Epilogue", true, ShowEpilogue, false);
    }

    /// <summary>
    /// Locked entries get a null callback and a disabled button; ClipText keeps long titles inside
    /// the 310 width.
    /// </summary>
    private void AddStoryEntry(string name, bool open, Action show, bool showNow, bool villain = false)
    {
        var b = UiKit.Button(name, villain ? ButtonStyle.Stone : ButtonStyle.Wood,
            new Vector2(310, 60), open ? show : null, 22);
        b.Alignment = HorizontalAlignment.Left;
        b.Disabled = !open;
        b.ClipText = true;
        entries.AddChild(b);
        if (showNow) show();
    }

    /// <summary>
    /// The intro is always shown; the chapter's closing text needs its LastLevel completed.
    /// </summary>
    private void ShowChapter(int k)
    {
        ClearPage();
        var ch = App.Story.Chapters[k];
        page.AddChild(UiKit.Label($"CHAPTER {Chronicle.Numerals[k]}  ·  {ch.Region.ToUpperInvariant()}",
                                  20, UiKit.Brown, UiKit.HeavyFont));
        var title = UiKit.Title(ch.Title, 44);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        page.AddChild(title);
        page.AddChild(StoryText(ch.Intro, 24));
        // The rest of the chapter is earned by winning its closing map.
        if (Progression.IsCompleted(Profile, ch.LastLevel))
        {
            page.AddChild(UiKit.Label("When it was won", 22, UiKit.Brown, UiKit.HeavyFont));
            page.AddChild(StoryText(ch.Text, 24));
        }
        else
        {
            page.AddChild(UiKit.Label($"The rest of this chapter is told once map {ch.LastLevel} is won.",
                                      20, UiKit.Dim, UiKit.BodyFont));
        }
    }

    private void ShowInterlude(StoryData.Interlude interlude)
    {
        ClearPage();
        // A null Speaker falls back to the story's villain name.
        page.AddChild(UiKit.Label($"AFTER MAP {interlude.After}  ·  {(interlude.Speaker ?? App.Story.VillainName).ToUpperInvariant()} SPEAKS",
                                  20, UiKit.Red, UiKit.HeavyFont));
        var title = UiKit.Title(interlude.Title, 44);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        page.AddChild(title);
        page.AddChild(StoryText(interlude.Narration, 22, UiKit.Brown));
        foreach (string line in interlude.Lines)
            page.AddChild(StoryText($"“{line}”", 24));
        // Replays the interlude's villain card from the encyclopedia, with `preview` set to false.
        var again = UiKit.Button("Watch again", ButtonStyle.Gold, new Vector2(240, 64),
            () => VillainCard.Show(this, interlude, null, preview: false));
        again.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
        page.AddChild(again);
    }

    private void ShowEpilogue()
    {
        ClearPage();
        var title = UiKit.Title("Epilogue", 44);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        page.AddChild(title);
        foreach (string paragraph in App.Story.Epilogue)
            page.AddChild(StoryText(paragraph, 24));
    }

    /// <summary>
    /// Shared body text for story pages; the 560 minimum width gives the wrapped label a width to
    /// wrap at, and the default colour is Ink.
    /// </summary>
    private static Label StoryText(string text, int size, Color? color = null)
    {
        var label = UiKit.Label(text, size, color ?? UiKit.Ink, UiKit.BodyFont);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(560, 0);
        return label;
    }

    /// <summary>
    /// Children are only queued for freeing, so they stay attached until frame end. Inside Refresh
    /// this is a no-op, because the page was already emptied there.
    /// </summary>
    private void ClearPage()
    {
        foreach (Node child in page.GetChildren()) child.QueueFree();
    }

    private void ShowEnemy(EnemyDef e)
    {
        ClearPage();
        var top = UiKit.HBox(20, BoxContainer.AlignmentMode.Begin);
        var holder = new CenterContainer { CustomMinimumSize = new Vector2(200, 200) };
        holder.AddChild(UiKit.Picture(e.Id, 180));
        top.AddChild(holder);
        var info = UiKit.VBox(6, BoxContainer.AlignmentMode.Begin);
        var name = UiKit.Title(e.Name);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        info.AddChild(name);
        var chips = UiKit.HBox(16, BoxContainer.AlignmentMode.Begin);
        // The heart icon serves for both hit points and the lives cost below, told apart by colour
        // and text.
        chips.AddChild(UiKit.Counter("heart", $"{e.Hp:0}", out _, 24, UiKit.Ink));
        chips.AddChild(UiKit.Counter("stat_speed", Speed(e.Speed), out _, 24, UiKit.Ink));
        chips.AddChild(UiKit.Counter(e.Flying ? "air" : "ground", e.Flying ? "Flying" : "Ground", out _, 24, UiKit.Ink));
        chips.AddChild(UiKit.Counter("heart", $"-{e.LivesCost} lives", out _, 24, UiKit.Red));
        // Only chips that are HBoxContainers have their inner labels' outlines removed.
        foreach (var l in chips.GetChildren().OfType<HBoxContainer>().SelectMany(h => h.GetChildren().OfType<Label>()))
            l.AddThemeConstantOverride("outline_size", 0);   // quiet stat readout, not a HUD number
        info.AddChild(chips);
        var desc = UiKit.Label(e.Description, 22);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.CustomMinimumSize = new Vector2(420, 0);
        info.AddChild(desc);
        top.AddChild(info);
        page.AddChild(top);
        page.AddChild(UiKit.Label("Resistances", 28, UiKit.Brown, UiKit.HeavyFont));
        page.AddChild(Encyclopedia.ResistanceRow(e, 48, labels: true));
        var tip = UiKit.Label("Tip: " + e.Tip, 24, UiKit.Ink, UiKit.HeavyFont);
        tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tip.CustomMinimumSize = new Vector2(600, 0);
        page.AddChild(tip);
    }

    /// <summary>
    /// Thresholds are checked from high to low: 85 gives "Fast", 60 "Normal", 42 to below 60 "Slow"
    /// and anything under 42 "Very slow".
    /// </summary>
    private static string Speed(float s) => s >= 85 ? "Fast" : s >= 60 ? "Normal" : s >= 42 ? "Slow" : "Very slow";

    private void ShowTower(TowerDef t)
    {
        ClearPage();
        var top = UiKit.HBox(20, BoxContainer.AlignmentMode.Begin);
        // Shows the highest tier's art, for example "tower_<id>_3" for a three-tier tower.
        top.AddChild(UiKit.Picture($"tower_{t.Id}_{t.Tiers.Count}", 220));
        var info = UiKit.VBox(6, BoxContainer.AlignmentMode.Begin);
        var name = UiKit.Title(t.Name);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        info.AddChild(name);
        var desc = UiKit.Label(t.Description, 22);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.CustomMinimumSize = new Vector2(420, 0);
        info.AddChild(desc);
        var tags = UiKit.HBox(10);
        tags.AddChild(UiKit.Icon("dmg_" + t.DamageType.ToString().ToLowerInvariant(), 44));
        // The ground icon is always shown; the air icon is added only for towers that hit air.
        tags.AddChild(UiKit.Icon("ground", 44));
        if (t.TargetsAir) tags.AddChild(UiKit.Icon("air", 44));
        tags.AddChild(UiKit.Label(t.TargetsAir ? "Hits ground and air" : "Ground only", 22, UiKit.Brown, UiKit.HeavyFont));
        info.AddChild(tags);
        top.AddChild(info);
        page.AddChild(top);
        for (int i = 0; i < t.Tiers.Count; i++)
        {
            var tier = t.Tiers[i];
            // Troop towers list soldier stats, with the armour fraction turned into a percentage
            // (0.25 gives 25%). Other towers list damage and interval, where 0.75 prints as
            // "0.75s" and 1.5 as "1.5s".
            string stats = t.Category == TowerCategory.Troops
                ? $"Tier {i + 1} · {tier.Name}: {tier.Cost} gold · soldiers {tier.SoldierHp:0} hp, {tier.SoldierDamage:0} dmg, {tier.SoldierArmor * 100:0}% armour"
                : $"Tier {i + 1} · {tier.Name}: {tier.Cost} gold · {tier.Damage:0} dmg every {tier.Interval:0.##}s, range {tier.Range:0}";
            page.AddChild(UiKit.Label(stats, 22));
        }
    }

    /// <summary>
    /// Shared by powerups and consumables; `extra` holds the cooldown or the price line, and `icon`
    /// doubles as the icon key.
    /// </summary>
    private void ShowPower(string name, string description, string icon, string extra)
    {
        ClearPage();
        var top = UiKit.HBox(20, BoxContainer.AlignmentMode.Begin);
        top.AddChild(UiKit.Icon(icon, 160));
        var info = UiKit.VBox(8, BoxContainer.AlignmentMode.Begin);
        var title = UiKit.Title(name);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        info.AddChild(title);
        var desc = UiKit.Label(description, 24);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.CustomMinimumSize = new Vector2(420, 0);
        info.AddChild(desc);
        info.AddChild(UiKit.Label(extra, 22, UiKit.Brown, UiKit.HeavyFont));
        top.AddChild(info);
        page.AddChild(top);
    }
}
