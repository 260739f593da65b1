/*
 * Builds the Godot screen that lists the catalogue heroes and shows the viewed hero's portrait,
 * level, lore and six trainable attributes. From it the player can select a hero, spend training
 * points or reset them. _Ready builds a fixed three-column layout once: the hero grid, the
 * portrait column and a scrolling info column. Refresh then empties all three and refills them
 * from Profile, Catalog and `current`. Picking a hero, selecting, training and resetting each
 * change `current` or the profile and then call Refresh, so the screen is redrawn whole and never
 * patched. ShowLore only opens a modal and changes no state.
 */
using Godot;
using System.Linq;
using SpellStone.Game.Battle;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Meta;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Rooms;

public partial class HeroesRoom : RoomPanel {
    /// <summary>
    /// Id of the hero being viewed, which can differ from the profile's selected hero; Refresh
    /// looks it up in Catalog.Heroes, so it must hold a catalogue id by the time Refresh runs.
    /// </summary>
    private string current = "";
    /// <summary>
    /// These containers are created in _Ready, and Refresh empties and refills them, so Refresh can
    /// only run after _Ready.
    /// </summary>
    private GridContainer list = null!;
    private VBoxContainer info = null!;
    private Control portrait = null!;
    private VBoxContainer portraitCol = null!;

    /// <summary>
    /// Drives the training grid: the order here is the order rows appear in the two-column grid,
    /// Icon names the row's icon and Name is both the row label and the "Train …" tooltip.
    /// </summary>
    private static readonly (HeroAttribute Attr, string Icon, string Name)[] Attributes = {
        (HeroAttribute.Attack, "hero_attack", "Attack"), (HeroAttribute.Defense, "hero_defense", "Defense"),
        (HeroAttribute.Hp, "hero_health", "Health"), (HeroAttribute.Speed, "hero_speed", "Speed"),
        (HeroAttribute.Range, "hero_range", "Range"), (HeroAttribute.Special, "hero_special", "Special"),
    };

    /// <summary>
    /// Lays out a parchment modal with the picture on the left and, on the right, the name with its
    /// title, the lore and the quote; the 520 minimum widths give the word-wrapped labels a width
    /// to wrap against inside the 820-wide modal.
    /// </summary>
    private void ShowLore(HeroDef hero, StoryData.HeroVoice voice) {
        var modal = Modal.Create(this, null, PanelStyle.Parchment, 820, closeButton: true);
        var row = UiKit.HBox(24, BoxContainer.AlignmentMode.Begin);
        var pic = new CenterContainer { CustomMinimumSize = new Vector2(220, 240) };
        pic.AddChild(UiKit.Picture(hero.Id, 220));
        row.AddChild(pic);
        var text = UiKit.VBox(10, BoxContainer.AlignmentMode.Begin);
        text.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var name = UiKit.Title(hero.Name + " " + hero.Title, 38);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.CustomMinimumSize = new Vector2(520, 0);
        text.AddChild(name);
        var lore = UiKit.Label(voice.Lore, 24, UiKit.Ink, UiKit.BodyFont);
        lore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lore.CustomMinimumSize = new Vector2(520, 0);
        text.AddChild(lore);
        text.AddChild(UiKit.Label($"“{voice.Quote}”", 24, UiKit.Brown, UiKit.HeavyFont));
        row.AddChild(text);
        modal.Content.AddChild(row);
    }

    public override void _Ready() {
        BuildFrame("Heroes");
        // A dev override hero, when set, wins over the profile's selected hero as the first one
        // shown.
        current = (App.Dev.Hero ?? Profile.SelectedHero);
        // Opening this screen empties the profile's NewHeroes collection.
        Profile.NewHeroes.Clear();
        var row = UiKit.HBox(20);
        row.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        // More than four heroes switches the list to two columns, so six heroes give three rows of
        // two while four stay in one column.
        list = new GridContainer { Columns = Catalog.HeroList.Count > 4 ? 2 : 1 };
        list.AddThemeConstantOverride("h_separation", 14);
        list.AddThemeConstantOverride("v_separation", 14);
        list.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(list);
        portraitCol = UiKit.VBox(8, BoxContainer.AlignmentMode.Center);
        portraitCol.CustomMinimumSize = new Vector2(230, 0);
        row.AddChild(portraitCol);
        // Horizontal scrolling is off so the info column only scrolls vertically and its wrapped
        // labels keep to the available width.
        var scroll = new ScrollContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        info = UiKit.VBox(4, BoxContainer.AlignmentMode.Begin);
        info.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        scroll.AddChild(info);
        row.AddChild(scroll);
        Body.AddChild(row);
        Refresh();
    }

    /// <summary>
    /// Draws the large training-points orb with a caption; the glow, pulse and full colour appear
    /// only when points are above zero, and exactly one point reads "point" rather than "points".
    /// </summary>
    private static Control PointsBadge(int points) {
        var box = UiKit.HBox(10, BoxContainer.AlignmentMode.Center);
        box.MouseFilter = Control.MouseFilterEnum.Ignore;

        var orb = new Control { CustomMinimumSize = new Vector2(104, 104), MouseFilter = Control.MouseFilterEnum.Ignore };
        if (points > 0) {
            // The glow is 1.6 times the 104-pixel orb (166.4), and the −31.2 offset is (104 −
            // 166.4) / 2, which centres it behind the orb.
            var glow = UiKit.Icon("glow", 166.4f);
            glow.Position = new Vector2(-31.2f, -31.2f);
            glow.Modulate = new Color(1, 0.85f, 0.35f, 0.8f);
            orb.AddChild(glow);
        }
        orb.AddChild(UiKit.Icon("badge_burst", 104));
        var num = UiKit.Label(points.ToString(), 54, UiKit.Cream, UiKit.TitleBlackFont, 10, UiKit.Ink, HorizontalAlignment.Center);
        num.Size = new Vector2(104, 104);
        num.VerticalAlignment = VerticalAlignment.Center;
        orb.AddChild(num);
        // Pivot at the orb's centre (52, 52) so the pulse below scales it in place rather than
        // from its top-left corner.
        orb.PivotOffset = new Vector2(52, 52);
        box.AddChild(orb);

        var caption = UiKit.VBox(-6);
        caption.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var color = points > 0 ? UiKit.Ink : UiKit.Dim;
        caption.AddChild(UiKit.Label("Training", 26, color, UiKit.HeavyFont));
        caption.AddChild(UiKit.Label(points == 1 ? "point" : "points", 26, color, UiKit.HeavyFont));
        box.AddChild(caption);

        if (points > 0) {
            // Loops forever: 1.0 to 1.08 scale and back, 0.7 s each way, so one beat lasts 1.4 s.
            var pulse = orb.CreateTween().SetLoops();
            pulse.TweenProperty(orb, "scale", Vector2.One * 1.08f, 0.7f).SetTrans(Tween.TransitionType.Sine);
            pulse.TweenProperty(orb, "scale", Vector2.One, 0.7f).SetTrans(Tween.TransitionType.Sine);
        } else {
            orb.Modulate = new Color(0.62f, 0.6f, 0.58f, 0.9f);
        }
        return box;
    }

    private void Refresh() {
        // QueueFree deletes at the end of the frame, so the old children briefly sit alongside the
        // new ones added below.
        foreach (var child in list.GetChildren()) child.QueueFree();
        foreach (var child in info.GetChildren()) child.QueueFree();
        foreach (var child in portraitCol.GetChildren()) child.QueueFree();

        foreach (var entry in Catalog.HeroList) {
            var unlocked = Progression.IsHeroUnlocked(Profile, entry);
            var id = entry.Id;
            // The viewed hero's button is gold; pressing any button makes that hero the viewed one
            // and redraws the whole screen.
            var button = UiKit.IconButton(entry.Id, 104, current == entry.Id ? ButtonStyle.Gold : ButtonStyle.Stone, () => { current = id; Refresh(); }, entry.Name);
            // Locked heroes are darkened but stay clickable, so their details and unlock text can
            // still be viewed.
            if (!unlocked) button.Modulate = new Color(0.25f, 0.22f, 0.2f);
            if (Profile.SelectedHero == entry.Id) {
                var check = UiKit.Icon("check", 36);
                // The check marks the profile's selected hero, placed 30 pixels in from the
                // button's right edge and 6 above its top so it overhangs the corner.
                check.Position = new Vector2(button.CustomMinimumSize.X - 30, -6);
                button.AddChild(check);
            }
            // Unspent training points.
            if (unlocked && Profile.Heroes.TryGetValue(entry.Id, out var progress)) {
                var points = Progression.TrainingPointsAvailable(progress);
                if (points > 0) {
                    // A 34-pixel badge at (−8, −8) overhangs the button's top-left corner; it and
                    // its number ignore the mouse so clicks still reach the button.
                    var badge = new Panel { MouseFilter = Control.MouseFilterEnum.Ignore, Size = new Vector2(34, 34), Position = new Vector2(-8, -8) };
                    badge.AddThemeStyleboxOverride("panel", UiKit.Flat(UiKit.Red, UiKit.Ink, 3, 17));
                    var number = UiKit.Label(points.ToString(), 22, UiKit.Cream, UiKit.HeavyFont, 4, UiKit.Ink, HorizontalAlignment.Center);
                    number.Size = new Vector2(34, 34);
                    number.VerticalAlignment = VerticalAlignment.Center;
                    number.MouseFilter = Control.MouseFilterEnum.Ignore;
                    badge.AddChild(number);
                    button.AddChild(badge);
                }
            }
            list.AddChild(button);
        }

        var hero = Catalog.Heroes[current];
        var unlockedHero = Progression.IsHeroUnlocked(Profile, hero);
        var heroProgress = Profile.Hero(hero.Id);
        var level = Progression.HeroLevel(heroProgress.Xp);
        if (unlockedHero) portraitCol.AddChild(PointsBadge(Progression.TrainingPointsAvailable(heroProgress)));

        // Locked heroes get a taller 270 frame and a larger 240 picture pushed down 20, drawn as a
        // near-black silhouette further on.
        var portraitFrame = new Control { CustomMinimumSize = new Vector2(220, unlockedHero ? 220 : 270) };
        var glow = UiKit.Icon("glow", 220);
        glow.Modulate = new Color(hero.Color) with { A = 0.6f };
        portraitFrame.AddChild(glow);
        // Centre the visible part of the sprite rather than its padded frame.
        portrait = UiKit.Picture(hero.Id, unlockedHero ? 200 : 240);
        // Horizontal shift that puts the centre of the sprite's non-transparent pixels, rather
        // than the centre of the whole image, in the middle of the frame.
        float lean = 0;
        if (portrait is TextureRect art && art.Texture is { } texture) {
            var image = texture.GetImage();
            // The used-rect scan reads pixels, which needs an uncompressed image.
            if (image.IsCompressed()) image.Decompress();
            var content = image.GetUsedRect();
            // Example: image 256 wide, used rect from x 40, width 160 → content centre 120, image
            // centre 128, 8 image pixels off; scaled to a 200-wide portrait that is 8 × 200 / 256
            // = 6.25 pixels to the right. A fully transparent image has zero used width and keeps
            // lean at 0.
            if (content.Size.X > 0) lean = (image.GetWidth() / 2f - content.Position.X - content.Size.X / 2f) * portrait.CustomMinimumSize.X / image.GetWidth();
        }
        // Centres the picture in the 220 frame: (220 − 200) / 2 = 10 for unlocked, (220 − 240) / 2
        // = −10 for locked, plus lean.
        portrait.Position = new Vector2((220 - portrait.CustomMinimumSize.X) / 2 + lean, unlockedHero ? 0 : 20);
        if (!unlockedHero) portrait.Modulate = new Color(0.1f, 0.08f, 0.08f);
        portraitFrame.AddChild(portrait);

        // Bobs from 8 above to 2 below the base height, 1.2 s each way; base is read after
        // positioning so the lean and locked offset are kept, and the tween is bound to the
        // portrait so it ends when Refresh frees it.
        var bob = portrait.CreateTween().SetLoops();
        var basey = portrait.Position.Y;
        bob.TweenProperty(portrait, "position:y", basey - 8, 1.2).SetTrans(Tween.TransitionType.Sine);
        bob.TweenProperty(portrait, "position:y", basey + 2, 1.2).SetTrans(Tween.TransitionType.Sine);
        portraitCol.AddChild(portraitFrame);

        if (unlockedHero) {
            // The next-level threshold is clamped to the max level so XpForLevel is never asked
            // past the cap.
            var nextXp = Progression.XpForLevel(Math.Min(Rules.HeroMaxLevel, level + 1));
            var levelStart = Progression.XpForLevel(level);
            portraitCol.AddChild(UiKit.Label($"Level {level}", 30, UiKit.Ink, UiKit.HeavyFont, 0, null, HorizontalAlignment.Center));
            var bar = new HealthBarUi { CustomMinimumSize = new Vector2(200, 16), Fill = UiKit.Gold };
            portraitCol.AddChild(bar);
            // Progress within the current level, e.g. level start 100, next 250, XP 175 → 75 / 150
            // = 0.5; Max(1, …) avoids dividing by zero when two thresholds are equal, and at max
            // level the bar is simply full.
            bar.Set(level >= Rules.HeroMaxLevel ? 1 : (float)(heroProgress.Xp - levelStart) / Math.Max(1, nextXp - levelStart));
            portraitCol.AddChild(UiKit.Label(level >= Rules.HeroMaxLevel ? "Max level" : $"{heroProgress.Xp} / {nextXp} XP", 20, UiKit.Brown, null, 0, null, HorizontalAlignment.Center));
            // The selected hero gets an inert green button; any other unlocked hero gets a Select
            // button that updates the profile, plays a sound and redraws.
            portraitCol.AddChild(Profile.SelectedHero == hero.Id
                ? UiKit.Button("Selected", ButtonStyle.Green, new Vector2(200, 68), null, 30)
                : UiKit.Button("Select", ButtonStyle.Gold, new Vector2(200, 68), () => { Progression.SelectHero(Profile, Catalog, hero.Id); App.Audio.Play("select"); Refresh(); }, 30));
        } else {
            portraitCol.AddChild(UiKit.Icon("lock", 64));
            portraitCol.AddChild(UiKit.Label(Progression.UnlockText(hero), 26, UiKit.Brown, UiKit.HeavyFont, 0, null, HorizontalAlignment.Center));
        }

        // The info header: a left column for the name, description, quote and tags, and an actions
        // column on the right when it has any buttons.
        var wrap = UiKit.HBox(12, BoxContainer.AlignmentMode.Begin);
        var left = UiKit.VBox(4, BoxContainer.AlignmentMode.Begin);
        left.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        wrap.AddChild(left);
        info.AddChild(wrap);

        var nameBox = UiKit.VBox(-6);
        var heroName = UiKit.Title(hero.Name, 32);
        heroName.HorizontalAlignment = HorizontalAlignment.Left;
        nameBox.AddChild(heroName);
        if (!string.IsNullOrEmpty(hero.Title)) {
            var title = UiKit.Title(hero.Title, 32);
            title.HorizontalAlignment = HorizontalAlignment.Left;
            title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            nameBox.AddChild(title);
        }
        var namePad = new MarginContainer();
        namePad.AddThemeConstantOverride("margin_left", 8);
        namePad.AddChild(nameBox);
        left.AddChild(namePad);

        var desc = UiKit.Label(hero.Description, 20);
        desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        desc.CustomMinimumSize = new Vector2(400, 0);
        left.AddChild(desc);

        var lore = UiKit.HBox(10);
        var quote = UiKit.VBox(4);
        quote.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        lore.AddChild(quote);
        var actions = UiKit.VBox(6);
        // With no voice for this hero there is no quote and no story button.
        var voice = App.Story.VoiceOf(hero.Id);
        if (voice is not null) {
            // The hero's quote; the longer lore opens in its own window.
            var quoteLabel = UiKit.Label($"“{voice.Quote}”", 20, UiKit.Brown, UiKit.HeavyFont);
            quoteLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            quoteLabel.CustomMinimumSize = new Vector2(300, 0);
            quoteLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            quoteLabel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            quote.AddChild(quoteLabel);
            actions.AddChild(UiKit.Button("Their story", ButtonStyle.Stone, new Vector2(170, 52), () => ShowLore(hero, voice), 20));
        }
        // Reset appears only for an unlocked hero that has spent at least one point, and resets
        // the hero in `current`.
        if (unlockedHero && Progression.TrainingPointsSpent(heroProgress) > 0) {
            actions.AddChild(UiKit.Button("Reset", ButtonStyle.Stone, new Vector2(170, 44), () => { Progression.ResetTraining(Profile, current); Refresh(); }, 20));
        }
        // The actions column is attached only when it received a button, so it takes no space
        // otherwise.
        if (actions.GetChildCount() > 0) wrap.AddChild(actions);
        if (lore.GetChildCount() > 0) left.AddChild(lore);

        // The damage-type row, under the quote.
        var tags = UiKit.HBox(10);
        tags.AddChild(UiKit.Icon(hero.Ranged ? "hero_ranged" : "hero_melee", 40));
        tags.AddChild(UiKit.Label(hero.Ranged ? "Ranged" : "Melee", 22, UiKit.Brown, UiKit.HeavyFont));
        // Heroes that hit air show a ground icon and an air icon; ground-only heroes show a single
        // icon.
        tags.AddChild(UiKit.Icon(hero.HitsAir ? "ground" : "hero_ground", 40));
        if (hero.HitsAir) tags.AddChild(UiKit.Icon("air", 40));
        tags.AddChild(UiKit.Label(hero.HitsAir ? "Hits ground & air" : "Ground only", 22, UiKit.Brown, UiKit.HeavyFont));
        // The block count is shown only for melee heroes that block more than one enemy.
        if (!hero.Ranged && hero.BlockCount > 1) tags.AddChild(UiKit.Label($"· Blocks {hero.BlockCount}", 22, UiKit.Brown, UiKit.HeavyFont));
        // The tags go into the quote box, so they sit under the quote when there is one and stand
        // alone when there is none.
        quote.AddChild(tags);

        // Two columns: Attack | Defense, Health | Speed, Range | Special.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 6);
        info.AddChild(grid);

        // One training line per attribute: its icon, the level, a bar, and the +.
        // The bar shows what was trained through this screen, so
        // the bonus over the original stat reads straight off it.
        float Cap(HeroAttribute attr) => Catalog.HeroList.Max(h => HeroTraining.Value(h, attr, Rules.HeroAttributeRanks));
        foreach (var (attr, ic, label) in Attributes) {
            var rank = heroProgress.Rank(attr);
            var row = UiKit.HBox(6);
            // The Health icon is drawn at 34 inside a 40-pixel box so its row lines up with the
            // 40-pixel icons of the others.
            var iconBox = UiKit.Icon(ic, attr == HeroAttribute.Hp ? 34 : 40);
            if (attr == HeroAttribute.Hp) {
                var holder = new CenterContainer { CustomMinimumSize = new Vector2(40, 40) };
                holder.AddChild(iconBox);
                row.AddChild(holder);
            } else {
                row.AddChild(iconBox);
            }
            var twoLines = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            twoLines.AddThemeConstantOverride("separation", -4);
            var statName = UiKit.Label(label, 24, UiKit.Ink, UiKit.HeavyFont);
            statName.CustomMinimumSize = new Vector2(84, 0);
            twoLines.AddChild(statName);
            // The value line is brown once trained and faded ink while untrained.
            twoLines.AddChild(UiKit.Label(AttributeValue(hero, attr, rank), 16, rank > 0 ? UiKit.Brown : new Color(UiKit.Ink, 0.7f), UiKit.HeavyFont));
            row.AddChild(twoLines);
            var cap = Cap(attr);
            // Both fractions are clamped to 0.05–1 so a very low stat still shows a sliver.
            // Example: cap 200, base 50, trained 70 → before 0.25, now 0.35, and the bonus segment
            // is 0.10.
            var before = Math.Clamp(HeroTraining.Value(hero, attr, 0) / cap, 0.05f, 1f);
            var now = Math.Clamp(HeroTraining.Value(hero, attr, rank) / cap, 0.05f, 1f);
            row.TooltipText = TrainingHint(hero, attr);
            var bar = new HealthBarUi {
                CustomMinimumSize = new Vector2(110, 14),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                // A stat marker, not an HP bar, hence its own colour.
                Fill = new Color("7ac94a"),
            };
            bar.Set(now); bar.SetBonus(now - before);
            var barStack = UiKit.VBox(6);
            barStack.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            barStack.AddChild(bar);
            barStack.AddChild(new RankGems { Ranks = Rules.HeroAttributeRanks, Filled = rank });
            row.AddChild(barStack);
            if (unlockedHero) {
                var add = new TrainingAddButton { TooltipText = $"Train {label}" };
                // Train reports success; only then does it play a sound and redraw, which also
                // recomputes every button's Disabled state below.
                add.Pressed += () => { if (Progression.Train(Profile, current, attr)) { App.Audio.Play("upgrade"); Refresh(); } };
                add.Disabled = !Progression.CanTrain(Profile, current, attr);
                row.AddChild(add);
            }
            grid.AddChild(row);
        }
        // Special stands alone, since it is longer and would push the grid around.
        var special = UiKit.Label("★ " + hero.Special.Name + ": " + hero.Special.Description, 20, UiKit.Ink);
        special.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        special.CustomMinimumSize = new Vector2(400, 0);
        info.AddChild(special);
    }

    /// <summary>
    /// Formats the trained value by attribute: attack as rounded dps; defense as a fraction shown
    /// in percent (0.35 → "35%"); special as a multiplier shown as its gain (1.15 → "+15%"), or
    /// "×1" when untrained; every other attribute as a rounded number.
    /// </summary>
    private static string AttributeValue(HeroDef hero, HeroAttribute attr, int rank) {
        var value = HeroTraining.Value(hero, attr, rank);
        return attr switch {
            HeroAttribute.Attack => $"{value:0} dps",
            HeroAttribute.Defense => $"{value * 100:0}%",
            HeroAttribute.Special => rank == 0 ? "×1" : $"+{(value - 1) * 100:0}%",
            _ => $"{value:0}",
        };
    }

    /// <summary>
    /// Fixed tooltip text for each row; the Range wording depends on whether the hero is ranged,
    /// and the default arm serves Special.
    /// </summary>
    private static string TrainingHint(HeroDef hero, HeroAttribute attr) => attr switch {
        HeroAttribute.Attack => "Damage per second. Each rank: +8% damage.",
        HeroAttribute.Defense => "Share of each hit blocked by armour. Each rank: +5% (up to 85%).",
        HeroAttribute.Hp => "Health. Each rank: +10%.",
        HeroAttribute.Speed => "Walking speed. Each rank: +6%.",
        HeroAttribute.Range => hero.Ranged ? "Attack range. Each rank: +6%." : "How far they charge out to meet enemies. Each rank: +6%.",
        _ => "Special power. Each rank: +15% power and a 5% shorter cooldown.",
    };
}
