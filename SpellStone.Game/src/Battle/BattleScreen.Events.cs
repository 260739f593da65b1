/*
 * Turns the battle sim's output into what the player sees and hears, and answers the screen's
 * hit-tests and button presses. HandleEvents drains the sim's event list and passes each event to
 * HandleEvent, which switches on its type to spawn effects, play sounds and keep the view
 * dictionaries (towers, units, areas, boss ids) in step with the sim. SpotAt and SquadAt find what
 * a tap landed on. SelectSquad and SyncSquadRings share the arm mode and the selected squad to
 * drive rally targeting. The bulwark node and the squad ring pool are built on first use and then
 * reused, with spare nodes hidden rather than freed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SpellStone.Game.Story;
using SpellStone.Game.Ui;
using SpellStone.Sim;
using SpellStone.Sim.Battle;
using SpellStone.Sim.Core;
using SpellStone.Sim.Data;

namespace SpellStone.Game.Battle
{
    public partial class BattleScreen : Node2D, IBackHandler
    {
        /// <summary>The hero's living shield: a glow and a ground ring that pulse
        /// while it lasts and fade over its last half second.</summary>
        private void SyncBulwark(Unit hero, CharacterView view)
        {
            // With no bulwark time left the node is only hidden, so the glow and ring built below
            // are reused the next time the shield appears.
            if (hero.BulwarkTime <= 0f)
            {
                if (bulwark != null) bulwark.Visible = false;
                return;
            }
            // The node is built once and kept in the field; later calls only move it, scale it and
            // fade it.
            if (bulwark == null)
            {
                bulwark = new Node2D { ZIndex = 3 };
                var glow = App.I.Art.Sprite("glow", 1.5f);
                glow.Modulate = new Color(1f, 0.82f, 0.45f, 0.75f);
                glow.Scale *= new Vector2(1.5f, 1.7f);
                bulwark.AddChild(glow);
                var ring = App.I.Art.Sprite("ring", 1.5f);
                ring.Modulate = new Color(1f, 0.85f, 0.5f, 0.9f);
                ring.Scale *= new Vector2(1f, 0.45f);
                ring.Position = new Vector2(0, 36);
                bulwark.AddChild(ring);
                world.AddChild(bulwark);
            }
            // Engine time in seconds drives both pulses, so they keep running whether or not the
            // sim changes.
            var time = Time.GetTicksMsec() / 1000f;
            bulwark.Visible = true;
            bulwark.Position = view.Position + new Vector2(0, -36);
            // The scale swings between 0.96 and 1.04.
            bulwark.Scale = Vector2.One * (1f + Mathf.Sin(time * 5f) * 0.04f);
            // Alpha is the fade factor times a pulse between 0.6 and 1.0. With 0.25 s of shield
            // left the factor is 0.25 / 0.5 = 0.5, so alpha moves between 0.3 and 0.5. At 0.5 s or
            // more the factor clamps to 1.
            bulwark.Modulate = new Color(1, 1, 1,
                Math.Clamp(hero.BulwarkTime / 0.5f, 0f, 1f) * (0.8f + Mathf.Sin(time * 9f) * 0.2f));
        }

        /// <summary>
        /// Returns the index of the spot nearest the tap within max(95, TapRadius), or -1 if none
        /// is that close. When nothing is found, distance is left at that search radius.
        /// </summary>
        private int SpotAt(Vector2 worldPos, out float distance)
        {
            var found = -1;
            distance = MathF.Max(95f, TapRadius);
            for (var i = 0; i < sim.SpotPositions.Length; i++)
            {
                // For an occupied spot the tap is shifted 60 units down before measuring. A tap 60
                // units above the spot's position therefore counts as distance zero, while empty
                // spots are measured from the tap itself.
                var d = SimExt.V(sim.SpotPositions[i])
                    .DistanceTo(worldPos + new Vector2(0, sim.Spots[i] != null ? 60 : 0));
                if (d < distance)
                {
                    distance = d;
                    found = i;
                }
            }
            return found;
        }

        private Squad SquadAt(Vector2 worldPos) => SquadAt(worldPos, out _);

        /// <summary>
        /// Finds the squad of the nearest living, active unit within 0.85 × TapRadius. A tower's
        /// soldiers are grouped by their owner's spot with squad 0, and summons by their squad
        /// number with spot -1. When no unit is close enough, it returns Squad.None and distance is
        /// left at the threshold.
        /// </summary>
        private Squad SquadAt(Vector2 worldPos, out float distance)
        {
            var found = Squad.None;
            var best = TapRadius * 0.85f;
            foreach (var unit in sim.Units)
            {
                // Units that are not soldiers with an owner, and summons with squad 0, are skipped
                // by the branches below.
                if (!unit.Active || unit.Dead) continue;
                Squad squad;
                if (unit.Kind == UnitKind.Soldier && unit.Owner != null)
                    squad = new Squad(unit.Owner.Spot, 0);
                else if (unit.Kind == UnitKind.Summon && unit.Squad > 0)
                    squad = new Squad(-1, unit.Squad);
                else
                    continue;
                // The tap is shifted 25 units down before measuring against the unit's position.
                var d = SimExt.V(unit.Pos).DistanceTo(worldPos + new Vector2(0, 25));
                if (d < best)
                {
                    best = d;
                    found = squad;
                }
            }
            distance = best;
            return found;
        }

        /// <summary>
        /// Arms rally mode for the squad. rallyPending marks that the next tap should pick the
        /// rally point.
        /// </summary>
        private void SelectSquad(Squad squad)
        {
            radial.Close();
            SetArm(ArmMode.Rally, "");
            selected = squad;
            rallyPending = true;
            // Only a tower's squad gets the range circle, centred on its spot with the rally
            // distance limit. A summon squad (spot -1) has no circle.
            if (squad.Spot >= 0)
            {
                range.Position = SimExt.V(sim.SpotPositions[squad.Spot]);
                range.Radius = Rules.RallyMaxDistance;
                range.Tint = new Color(0.7f, 0.85f, 1f);
                range.Visible = true;
                range.QueueRedraw();
            }
            else range.Visible = false;
            App.I.Audio.Play("select");
            hud.Toast("Tap where to send the troops", 1.2f);
        }

        /// <summary>
        /// Keeps one highlight ring on each unit in the selected squad that has a view. The pool of
        /// rings grows on demand and is never shrunk.
        /// </summary>
        private void SyncSquadRings()
        {
            var shown = 0;
            if (arm == ArmMode.Rally)
            {
                foreach (var unit in sim.Units)
                {
                    if (!selected.Has(unit) || !unitViews.TryGetValue(unit.Id, out var view)) continue;
                    // When every pooled ring is already in use, one more is built, tinted cyan and
                    // kept for later frames.
                    if (shown == squadRings.Count)
                    {
                        var ring = BuildHeroRing();
                        ring.Scale = Vector2.One * 0.85f;
                        ring.GetChild<Sprite2D>(0).Modulate = new Color(0.35f, 0.95f, 1f);
                        world.AddChild(ring);
                        // The new ring goes straight after the hero ring in the world's child
                        // order, so all squad rings draw together.
                        world.MoveChild(ring, heroRing.GetIndex() + 1);
                        squadRings.Add(ring);
                    }
                    squadRings[shown].Position = view.Position;
                    squadRings[shown].Visible = true;
                    shown++;
                }
                // With no members left on screen, rally mode is dropped for a summon squad or for
                // a spot with no tower. A tower squad whose tower still stands stays armed even
                // with no soldiers shown.
                if (shown == 0 && (selected.Summons > 0 || sim.TowerAt(selected.Spot) == null))
                    SetArm(ArmMode.None, "");
            }
            // Hides every pooled ring that was not used this time, including all of them when
            // rally mode is off.
            for (var i = shown; i < squadRings.Count; i++)
                squadRings[i].Visible = false;
        }

        /// <summary>
        /// Targeted consumables only arm a throw. Pressing the same button while it is armed
        /// disarms it. Untargeted ones are used at once, with a default position.
        /// </summary>
        private void UseConsumableButton(string id)
        {
            var def = App.I.Catalog.Consumable(id);
            if (def.Targeted)
            {
                SetArm(arm == ArmMode.Consumable && armId == id ? ArmMode.None : ArmMode.Consumable, id);
                if (arm == ArmMode.Consumable) hud.Toast("Throw the " + def.Name, 1f);
                return;
            }
            // A failed use gives feedback only for the war chest; other failures stay silent.
            if (sim.UseConsumable(id, default(Vec2)))
            {
                App.I.Audio.Play(def.Kind == ConsumableKind.WarChest ? "coins" : "power");
                return;
            }
            if (def.Kind == ConsumableKind.WarChest)
                hud.Toast("Only before the first wave", 1.4f);
        }

        /// <summary>
        /// Whether this is the first wave is read before CallWave, so the opening sound goes with
        /// the call made while WaveNumber is still 0. A refused call plays nothing and does not
        /// reach the tutorial.
        /// </summary>
        public void CallWave()
        {
            var first = sim.WaveNumber == 0;
            if (!sim.CallWave()) return;
            if (first) App.I.Audio.Play("battle_begin");
            tutorial?.OnWaveCalled();
        }

        /// <summary>
        /// Pops an icon 40 units above the point, hops it 20 up and bounces it back down, holds it
        /// for 0.5 s, fades it over 0.3 s and then frees it. The sequence lasts 1.2 s in total.
        /// </summary>
        private void MarkerAt(Vector2 pos, string icon)
        {
            var marker = App.I.Art.Sprite("icon_" + icon, null);
            pos -= new Vector2(0, 40);
            marker.Position = pos;
            overlay.AddChild(marker);
            var tw = marker.CreateTween();
            tw.TweenProperty(marker, "position:y", pos.Y - 20f, 0.2f);
            tw.TweenProperty(marker, "position:y", pos.Y, 0.2f).SetTrans(Tween.TransitionType.Bounce);
            tw.TweenInterval(0.5);
            tw.TweenProperty(marker, "modulate:a", 0f, 0.3f);
            tw.TweenCallback(Callable.From(marker.QueueFree));
        }

        public Vector2 SpotScreen(int i) => cam.WorldToScreen(SimExt.V(sim.SpotPositions[i]));

        /// <summary>The free build spot nearest the map's lesson point.</summary>
        public int SuggestedSpot()
            => Enumerable.Range(0, sim.Spots.Length)
                .Where(i => sim.Spots[i] == null)
                .OrderBy(i => SimExt.V(sim.SpotPositions[i]).DistanceTo(new Vector2(2063.36f, 864f)))
                .FirstOrDefault();

        /// <summary>Screen point just above the hero; null while there is none or it is dead.</summary>
        public Vector2? HeroScreen()
        {
            // The screen point sits 50 world units above the hero's position.
            var hero = sim.Hero;
            return hero is null || hero.Dead
                ? null
                : cam.WorldToScreen(SimExt.V(hero.Pos) + new Vector2(0, -50));
        }
        /// <summary>A point a little way along the first path, on screen.</summary>
        public Vector2 FlagScreen()
            => cam.WorldToScreen(SimExt.V(sim.Paths[0].Sample(Math.Min(260f, sim.Paths[0].Length * 0.1f))));
        public BattleSim Sim => sim;
        public BattleHud Hud => hud;
        /// <summary>The lesson is over: mark it seen and drop the trainer.</summary>
        public void FinishTutorial()
        {
            // The profile flag records that the lesson was seen. The trainer node is freed at the
            // end of the frame, and nulling the field makes later tutorial?. calls, such as the
            // one in CallWave, do nothing.
            profile.Flags.Add("tutorial");
            tutorial?.QueueFree();
            tutorial = null;
        }

        /// <summary>
        /// Offset from an enemy's feet to its body for placing effects: −80 for fliers, otherwise
        /// −30 per unit of size (size 2 gives −60). A null enemy gives zero.
        /// </summary>
        private Vector2 Torso(Enemy e)
            => e != null ? new Vector2(0, e.Flying ? -80f : -30f * e.Def.Size) : Vector2.Zero;

        /// <summary>
        /// Linear search of the live enemies; returns null when no enemy has that id.
        /// </summary>
        private Enemy EnemyById(int id)
        {
            foreach (var enemy in sim.Enemies)
                if (enemy.Id == id) return enemy;
            return null;
        }

        /// <summary>
        /// Runs every pending sim event through HandleEvent.
        /// </summary>
        private void HandleEvents()
        {
            try
            {
                foreach (var e in sim.Events)
                    try { HandleEvent(e); }
                    // a bad event must not cost the whole batch
                    catch (Exception err) { GD.PushError($"{e.Type} event: {err}"); }
                // the sim's event list is consumed here, so clear it even if a handler throws
            }
            finally { sim.Events.Clear(); }
        }

        private void HandleEvent(BattleEvent e)
        {
            // The event's X and Y, used as the world position for the effects below.
            var pos = new Vector2(e.X, e.Y);
            switch (e.Type)
            {
                // Bosses are remembered so their death plays the boss sound. The enemy is
                // introduced only when VillainArrives returns false.
                case BattleEventType.EnemySpawned:
                {
                    var ne = EnemyById(e.Id);
                    if (ne?.Def is { Boss: true }) bossIds.Add(ne.Id);
                    if (ne != null && !VillainArrives(ne)) IntroduceEnemy(ne.Def);
                    break;
                }
                // A critical hit shows its label instead of a number. Damage numbers need the
                // setting on and at least 1 damage, and are rounded to whole numbers (12.6 shows
                // as 13).
                case BattleEventType.EnemyHit:
                    if (enemyViews.TryGetValue(e.Id, out var ev)) ev.Flash();
                    var ed = EnemyById(e.Id);
                    Fx.Impact(fx, pos + Torso(ed), e.DamageType);
                    if (e.Flag) Fx.FloatText(fx, pos + Torso(ed), "Critical!", UiKit.Gold, 26);
                    else if (App.I.Settings.DamageNumbers && e.Value >= 1)
                        Fx.FloatText(fx, pos + Torso(ed), $"{e.Value:0}", UiKit.Cream, 20);
                    break;
                // The coin pop uses the value cast to int, so 7.9 shows 7. The villain is checked
                // first and also removed from bossIds. Remove returns true only for a tracked
                // boss, which is what picks the boss sound over the plain death sound.
                case BattleEventType.EnemyDied:
                    Fx.CoinPop(overlay, pos, (int)e.Value);
                    if (e.Id == villainId) { bossIds.Remove(e.Id); VillainFalls(pos, null); }
                    else if (bossIds.Remove(e.Id))
                    {
                        App.I.Audio.Play("boss_death", -4, 0.06f, 0.35f, 1);
                        Bark(Voice?.Boss, true);
                    }
                    else App.I.Audio.Play("death", -4);
                    break;
                case BattleEventType.EnemySummoned:
                    OnSummoned(e, pos);
                    break;
                case BattleEventType.TowerHexed:
                    OnHexed(e);
                    break;
                case BattleEventType.TowerVaporized:
                    OnVaporized(e);
                    break;
                case BattleEventType.TowerChilled:
                    OnChilled(e);
                    break;
                case BattleEventType.TowerTapped:
                    OnChillTapped(e);
                    break;
                case BattleEventType.TowerUnchilled:
                    OnUnchilled(e);
                    break;
                case BattleEventType.TowerFrozen:
                    OnFrozen(e);
                    break;
                case BattleEventType.TowerThawed:
                    OnThawed(e);
                    break;
                case BattleEventType.EnemyLeaked:
                    // The leaked enemy's id is kept in leaked alongside the sound, vibration and
                    // red flash.
                    leaked.Add(e.Id);
                    App.I.Audio.Play("leak");
                    App.I.Vibrate(60);
                    FlashScreen(new Color(0.9f, 0.1f, 0.1f, 0.25f));
                    break;
                case BattleEventType.EnemyHealed:
                    // The ring grows from 0.1 scale to Value / 64 wide and 0.55 of that tall, so
                    // Value 128 gives (2, 1.1). It fades over the same 0.5 s.
                    var healRing = App.I.Art.Sprite("ring", 1.5f);
                    healRing.Position = pos;
                    healRing.Modulate = new Color(0.5f, 1f, 0.45f, 0.8f);
                    healRing.Scale = Vector2.One * 0.1f;
                    fx.AddChild(healRing);
                    var relscale = e.Value / 64f;
                    var htw = healRing.CreateTween().SetParallel();
                    htw.TweenProperty(healRing, "scale", new Vector2(relscale, relscale * 0.55f), 0.5)
                        .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                    htw.TweenProperty(healRing, "modulate:a", 0f, 0.5);
                    // Chain waits until both parallel tweens finish before freeing the ring.
                    htw.Chain().TweenCallback(Callable.From(healRing.QueueFree));
                    Fx.Burst(fx, pos + new Vector2(0, -40), new Color(0.6f, 1, 0.5f),
                        10, 90, "spark", 0.4f, 0.6f, -80, 180);
                    App.I.Audio.Play("heal", -12, 0.06f);
                    break;
                case BattleEventType.EnemyStomp:
                    // GetValueOrDefault passes null when the enemy has no view.
                    Stomp(enemyViews.GetValueOrDefault(e.Id), pos, e.Value);
                    break;
                case BattleEventType.TowerBuilt:
                    // true asks for the animated build; OnTowerBuilt is shown below.
                    OnTowerBuilt(e, true);
                    App.I.Audio.Play("build");
                    break;
                case BattleEventType.TowerUpgraded:
                    // Here Id2 keys the tower view and Value carries the new tier.
                    if (towerViews.TryGetValue(e.Id2, out var upTower))
                    {
                        upTower.SetTier((int)e.Value, true);
                        Fx.Burst(fx, pos + new Vector2(0, -80), UiKit.Gold, 24, 260, "spark", 0.6f, 0.7f, 200, 180);
                    }
                    App.I.Audio.Play("upgrade");
                    break;
                case BattleEventType.TowerSold:
                    // Remove takes the view out of the dictionary and returns it in one step. The
                    // coin sound plays even when no view was found.
                    if (towerViews.Remove(e.Id2, out var sold))
                    {
                        Fx.Dust(fx, pos, 1.4f);
                        sold.QueueFree();
                    }
                    App.I.Audio.Play("coins");
                    break;
                case BattleEventType.TowerFired:
                    if (towerViews.TryGetValue(e.Id2, out var tv))
                    {
                        tv.Fired(pos);
                        // the storm tower zaps, every other magic tower gets the plain magic sound
                        App.I.Audio.Play(tv.Tower.Def.Category switch
                        {
                            TowerCategory.Ranged => "arrow",
                            TowerCategory.Artillery => "catapult",
                            _ => tv.Tower.Def.Id == "storm" ? "zap" : "magic",
                        }, -6);
                    }
                    break;
                case BattleEventType.UnitRemoved:
                    // A view is removed and freed only when the event's flag is set; otherwise it
                    // stays.
                    if (e.Flag && unitViews.Remove(e.Id, out var gone))
                    {
                        gone.Hide();
                        gone.QueueFree();
                    }
                    break;
                case BattleEventType.UnitDied:
                    Fx.Burst(fx, pos + new Vector2(0, -30), new Color(0.9f, 0.88f, 0.82f, 0.8f),
                        8, 90, "smoke", 0.7f, 0.5f, -60, 180);
                    // The fallen message is shown only when the dead unit is the hero.
                    if (e.Id == sim.Hero?.Id)
                    {
                        App.I.Audio.Play("hero_down");
                        hud.Toast("Your hero has fallen!", 1.5f);
                    }
                    break;
                case BattleEventType.HeroRespawned:
                    Bark(Voice?.Respawn, true);
                    Fx.Burst(fx, pos + new Vector2(0, -40), UiKit.Gold, 20, 200, "spark", 0.6f, 0.6f, 0, 180);
                    break;
                case BattleEventType.UnitAttack:
                    // When the flag is set the view still plays its attack but no sound follows.
                    if (!unitViews.TryGetValue(e.Id, out var striker)) break;
                    striker.Attack(pos, e.Flag);
                    if (e.Flag) break;
                    // These art ids always get the punch sound. Heroic units always get the sword
                    // sound, and other units only on about one strike in four.
                    if (striker.ArtId is "brannoc" or "torvak" or "ironguard" or "treant")
                        App.I.Audio.Play("heavy_punch", -9, 0.06f, 0.18f, 2);
                    else if (striker.Heroic || rng.Randf() < 0.25f)
                        App.I.Audio.Play("sword", striker.Heroic ? -6 : -10);
                    break;
                case BattleEventType.ProjectileImpact:
                {
                    // An impact counts as heavy for blast damage or for a shell projectile,
                    // whatever its damage type.
                    var heavy = e.DamageType == DamageType.Blast
                        || (ProjectileKind)e.Id2 == ProjectileKind.Shell;
                    // Visuals only appear for a positive value, and the value scales them. At 150
                    // or more the camera shakes and the freeze or explosion sound plays at full
                    // volume instead of −5.
                    if (e.Value > 0f)
                    {
                        if (heavy) Fx.Blast(fx, flat, pos, e.Value * 0.9f);
                        else if (e.DamageType == DamageType.Fire)
                            Fx.KitEffect(fx, "fx_fire", pos, e.Value * 0.9f, 0.15f, 4);
                        else if (e.DamageType == DamageType.Frost)
                            Fx.KitEffect(fx, "fx_freeze", pos, e.Value * 0.9f, 0.15f, 4);
                        Fx.Explosion(fx, pos, e.Value, e.DamageType);
                        if (e.Value >= 150f) cam.Shake(0.45f);
                        if (e.DamageType == DamageType.Frost)
                            App.I.Audio.Play("freeze", e.Value >= 150f ? 0 : -5);
                        else if (!heavy && e.DamageType != DamageType.Fire)
                            App.I.Audio.Play("explosion", e.Value >= 150f ? 0 : -5);
                    }
                    // The heavy and fire sounds play even when the value is zero. Heavy impacts
                    // get their own explosion sound, so the plain one above is skipped for them.
                    if (heavy)
                        App.I.Audio.Play("heavy_explosion", e.Value >= 150f ? -7 : -10, 0.06f, 0.25f, 2);
                    else if (e.DamageType == DamageType.Fire)
                        App.I.Audio.Play("flame_burst", -12, 0.06f, 0.25f, 1);
                    break;
                }
                case BattleEventType.Lightning:
                {
                    var struck = EnemyById(e.Id);
                    var end = new Vector2(e.X2, e.Y2);
                    // The bolt runs from the event point to the end point raised to the struck
                    // enemy's torso, or to the bare end point when EnemyById finds no enemy.
                    Fx.Lightning(fx, pos, end + Torso(struck), rng);
                    Fx.KitEffect(fx, "fx_zip", end, 75f, 0f, 4);
                    break;
                }
                case BattleEventType.HeroSpecial:
                    // Any unit with a view plays its special, but only the hero speaks. The flag
                    // adds a camera shake and a blast explosion.
                    if (unitViews.TryGetValue(e.Id, out var caster)) caster.Special();
                    if (e.Id == sim.Hero?.Id) Bark(Voice?.Special, true);
                    SpecialFx(e, pos);
                    if (e.Flag)
                    {
                        cam.Shake(0.4f);
                        Fx.Explosion(fx, pos, e.Value, DamageType.Blast);
                    }
                    break;
                case BattleEventType.HeroSlash:
                    // The slash size is Value × 0.07.
                    Fx.Slash(fx, pos + new Vector2(0, -40), new Color("c9a8ff"), e.Value * 0.07f, rng);
                    break;
                case BattleEventType.HeroLanded:
                    if (unitViews.TryGetValue(e.Id, out var slammer)) slammer.Flash();
                    // The crack decal is capped at size 100.
                    Fx.KitEffect(flat, "fx_crack", pos, MathF.Min(e.Value, 100f), 0.9f, 0);
                    // Three spikes sit 120° apart, starting at 0.4 rad, on an ellipse with radii
                    // 0.55 × Value and 0.3 × Value. With Value 100 the first spike lands about 51
                    // units across and 12 units down from the centre.
                    for (var k = 0; k < 3; k++)
                        Fx.KitEffect(fx, "fx_spike",
                            pos + Vector2.FromAngle(k * MathF.Tau / 3f + 0.4f) * new Vector2(e.Value * 0.55f, e.Value * 0.3f),
                            e.Value * 0.45f, 0.3f, 4);
                    cam.Shake(0.5f);
                    Fx.Explosion(fx, pos, e.Value, DamageType.Blast);
                    Fx.Explosion(fx, pos, e.Value * 0.7f, DamageType.Lightning);
                    // The bolt falls from 520 units above, with up to 30 units of random sideways
                    // offset.
                    Fx.Lightning(fx, pos + new Vector2(rng.RandfRange(-30f, 30f), -520f), pos, rng);
                    App.I.Audio.Play("heavy_punch", -5, 0.06f, 0.18f, 2);
                    break;
                case BattleEventType.PowerupCast:
                    // The event id indexes the level's powerup list; only the meteor shakes the
                    // camera.
                    if (level.Powerups[e.Id] == "meteor") cam.Shake(0.2f);
                    break;
                case BattleEventType.Cataclysm:
                    FlashScreen(new Color(1f, 0.95f, 0.8f, 0.9f));
                    cam.Shake(1.2f);
                    App.I.Vibrate(120);
                    App.I.Audio.Play("cataclysm");
                    // Every enemy alive when the event is handled gets a fire explosion and a
                    // meteor.
                    foreach (var burning in sim.Enemies)
                    {
                        Fx.Explosion(fx, SimExt.V(burning.Pos), 90f, DamageType.Fire);
                        Fx.KitEffect(fx, "fx_meteor", SimExt.V(burning.Pos), 80f, 0.15f, 4);
                    }
                    break;
                case BattleEventType.FreezeAll:
                    FlashScreen(new Color(0.6f, 0.85f, 1f, 0.6f));
                    foreach (var chilled in sim.Enemies)
                        Fx.KitEffect(fx, "fx_freeze", SimExt.V(chilled.Pos), 45f, 1.5f, 0);
                    App.I.Audio.Play("freeze");
                    break;
                case BattleEventType.AreaStarted:
                {
                    // Id2 carries the area kind and Value its size. The view is stored under the
                    // event id so AreaEnded can find it and end it.
                    var kind = (AreaKind)e.Id2;
                    if (kind is AreaKind.FlamePillar or AreaKind.BurningGround)
                        App.I.Audio.Play("flame_burst", -10, 0.06f, 0.25f, 1);
                    if (kind == AreaKind.Frost)
                        Fx.KitEffect(fx, "fx_freeze", pos, e.Value, 1.2f, 0);
                    var area = new AreaView { Position = pos };
                    fx.AddChild(area);
                    area.Build(kind, e.Value, fx, flat);
                    areaViews[e.Id] = area;
                    break;
                }
                case BattleEventType.AreaEnded:
                    if (areaViews.Remove(e.Id, out var ended)) ended.End();
                    break;
                case BattleEventType.WaveStarted:
                case BattleEventType.AssaultStageStarted:
                {
                    // Only the first regular wave starts the battle music and closes any sage
                    // speech. The track cycles through seven: level 9 gives (8 % 7) + 1 = 2,
                    // "battle_02".
                    if (e.Type == BattleEventType.WaveStarted && e.Value == 1f)
                    {
                        App.I.Audio.Music($"battle_{(level.Index - 1) % 7 + 1:00}", 1.2f, true);
                        Bark(Voice?.Start, true);
                        foreach (var speech in hudLayer.GetChildren().OfType<SageSpeech>())
                            speech.Close();
                    }
                    var wave = (int)e.Value;
                    var assault = level.AssaultStages.Count > 0;
                    // An assault stage lists its enemies directly. A wave lists the distinct
                    // enemies of its spawns for the current difficulty. A wave number outside the
                    // list gives no names.
                    var ids = assault
                        ? level.AssaultStages[wave - 1].Enemies.ToList()
                        : wave >= 1 && wave <= level.Waves.Count
                            ? level.Waves[wave - 1].SpawnsFor(profile.Difficulty).Select(sp => sp.Enemy).Distinct().ToList()
                            : new List<string>();
                    // the wave's boss leads the banner
                    var boss = ids.FirstOrDefault(id => App.I.Catalog.Enemies.TryGetValue(id, out var known) && known.Boss);
                    // The boss is moved to the front of the list so the banner leads with it.
                    if (boss != null)
                    {
                        ids.Remove(boss);
                        ids.Insert(0, boss);
                    }
                    // Villains are never introduced here; they are left out of this loop.
                    foreach (var id in ids)
                        if (App.I.Catalog.Enemies.TryGetValue(id, out var enemyDef) && !enemyDef.Villain)
                            IntroduceEnemy(enemyDef);
                    // The total shown is the number of assault stages, or the sim's wave count.
                    hud.WaveBanner(wave, assault ? level.AssaultStages.Count : sim.WaveCount, ids, boss, assault);
                    App.I.Audio.Play("horn");
                    if (boss != null) App.I.Vibrate(80);
                    break;
                }
                case BattleEventType.WaveCalledEarly:
                    // The bonus text is placed at the world point under the centre of the screen.
                    Fx.FloatText(overlay, cam.ScreenToWorld(GetViewportRect().Size / 2f), $"+{e.Value} gold", UiKit.Gold, 34);
                    App.I.Audio.Play("coins");
                    break;
                case BattleEventType.GoldGained:
                    App.I.Audio.Play("coins");
                    break;
                case BattleEventType.LivesGained:
                    App.I.Audio.Play("heal");
                    break;
                case BattleEventType.Victory:
                case BattleEventType.Defeat:
                    // Both outcomes end the battle, with the flag telling which one it was.
                    EndBattle(e.Type == BattleEventType.Victory);
                    break;
            }
        }

        private void OnTowerBuilt(BattleEvent e, bool animate)
        {
            // Id2 is the build spot. Nothing is built when the spot has no tower or already has a
            // view, so a repeated event cannot create a second view.
            var tower = sim.TowerAt(e.Id2);
            if (tower == null || towerViews.ContainsKey(e.Id2)) return;
            var tw = new TowerView();
            sorted.AddChild(tw);
            tw.Bind(tower);
            // Without the animation the scale is set to one right after Bind.
            if (!animate) tw.Scale = Vector2.One;
            towerViews[e.Id2] = tw;
        }
    }
}
