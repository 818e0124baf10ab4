/*
 * Mutable state of one horizontal flier: position, speed, direction, kind, altitude, fire cooldown
 * and how many missiles it has dropped.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class Flier
{
    public bool Active { get; set; } = true;
    public Vector2 Position { get; set; }
    public float Speed { get; set; }
    public bool MovingRight { get; set; }
    public EnemyKind Kind { get; init; }
    public float Altitude { get; set; }
    public float FireCooldown { get; set; }
    public int MissilesDropped { get; set; }
}
