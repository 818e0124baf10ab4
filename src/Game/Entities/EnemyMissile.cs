/*
 * Mutable state of one enemy missile in flight: launch origin, current position, target, velocity,
 * kind, split flags, speed and a flash counter.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class EnemyMissile
{
    public bool Active { get; set; } = true;
    public Vector2 Position { get; set; }
    public Vector2 Origin { get; set; }
    public Vector2 Target { get; set; }
    public Vector2 Velocity { get; set; }
    public EnemyKind Kind { get; set; }
    public bool CanSplit { get; set; }
    public bool HasSplit { get; set; }
    public float Speed { get; set; }
    /// <summary>
    /// GameRenderer reads its parity to colour plain ICBMs: white on even values, orange on odd
    /// ones.
    /// </summary>
    public int FlashPhase { get; set; }
}
