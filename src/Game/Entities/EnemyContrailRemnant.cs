using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

/// <summary>
/// Frozen trail for an enemy that has left play. Kept visible for <see cref="Lifetime"/> seconds then removed.
/// </summary>
public sealed class EnemyContrailRemnant
{
    public bool Active { get; set; } = true;
    /// <summary>
    /// Head and Tail are frozen endpoints; nothing here advances them.
    /// </summary>
    public Vector2 Head { get; set; }
    public Vector2 Tail { get; set; }
    public EnemyKind Kind { get; set; }
    /// <summary>
    /// Age counts up toward Lifetime, and once it exceeds Lifetime the remnant is removed.
    /// </summary>
    public float Age { get; set; }

    /// <summary>Seconds the frozen line stays visible, about 2.1 s.</summary>
    public float Lifetime { get; init; } = 2.1f;
}
