/*
 * Mutable state of one launcher: index, position, destroyed flag, magazine count (starts at 10),
 * base speed 3, centre flag and draw scale.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class MissileBattery
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public bool Destroyed { get; set; }
    public int MissilesRemaining { get; set; } = 10;
    public float BaseSpeed { get; set; } = 3f;
    public bool IsCenter { get; set; }
    public float DrawScale { get; set; } = 1f;
}
