/*
 * Mutable state of one city: position, alive flag (starts true), flash timer and draw scale.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class City
{
    public Vector2 Position { get; set; }
    public bool Alive { get; set; } = true;
    public float FlashTimer { get; set; }
    public float DrawScale { get; set; } = 1f;
}
