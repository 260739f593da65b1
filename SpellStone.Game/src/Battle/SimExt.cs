/*
 * Converts between the simulation's Vec2 and Godot's Vector2, component by component.
 */
using Godot;
using SpellStone.Sim.Core;

namespace SpellStone.Game.Battle;

public static class SimExt
{
    public static Vector2 V(this Vec2 v) => new(v.X, v.Y);
    public static Vec2 S(this Vector2 v) => new(v.X, v.Y);
}
