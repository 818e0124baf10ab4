/*
 * Mutable state of one interceptor shot: its position, aim point, velocity, owning battery index
 * and speed.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class Abm
{
    public bool Active { get; set; } = true;
    public Vector2 Position { get; set; }
    public Vector2 Target { get; set; }
    public Vector2 Velocity { get; set; }
    public int BatteryIndex { get; init; }
    public float Speed { get; init; }
}
