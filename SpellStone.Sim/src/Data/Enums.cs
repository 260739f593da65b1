/*
 * Names the kinds the game data is sorted by: consumables, damage types, difficulties, hero
 * attributes and specials, missions, tower categories and upgrade lines.
 */
namespace SpellStone.Sim.Data;

public enum ConsumableKind { Cataclysm, DeepFreeze, BlastCharge, FrostCharge, ExtraHearts, WarChest }

/// <summary>
/// Each foe's resistance array has one slot per member here, so adding a member adds a slot.
/// </summary>
public enum DamageType { Arrow, Melee, Blast, Fire, Frost, Lightning, Pure }

public enum Difficulty { Casual, Normal, Expert }

public enum HeroAttribute { Attack, Defense, Hp, Speed, Range, Special }

public enum HeroSpecialKind { Bulwark, Volley, FlamePillar, Leap, FrostNova, Sanctuary, Flurry, Treants }

public enum Mission { Campaign, Heroic, Onslaught }

public enum TowerCategory { Ranged, Troops, Mage, Artillery }

public enum UpgradeLine { Ranged, Troops, Mage, Artillery, Meteor, CallToArms }
