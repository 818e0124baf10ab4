/*
 * Holds one blast's position and age, and turns age into a radius that grows, holds, then shrinks;
 * nuclear blasts start at 35% size and run longer.
 */
using MissileCommand.Game.Geometry;

namespace MissileCommand.Game.Entities;

public sealed class Explosion
{
    public bool Active { get; set; } = true;
    public Vector2 Position { get; set; }
    public float Age { get; set; }
    public float MaxRadius { get; init; } = 26f;
    public bool IsNuclear { get; init; }

    public float Lifetime => IsNuclear ? 3.4f : 2.1f;

    /// <summary>
    /// Current radius on the expanding, holding and contracting envelope.
    /// </summary>
    public float CurrentRadius
    {
        get
        {
            if (IsNuclear)
            {
                if (Age < 0.55f) return MaxRadius * (0.35f + 0.65f * (Age / 0.55f));
                if (Age < 0.55f + 1.1f) return MaxRadius;
                var tail = Age - 0.55f - 1.1f;
                if (tail < 1.5f) return MaxRadius * (1f - tail / 1.5f);
                return 0f;
            }
            // An ordinary blast grows linearly to full size at 0.7 s, holds until 1.1 s, then
            // shrinks over 0.9 s. At Age 1.55, fade is 0.45, so the default 26 gives radius 13.
            if (Age < 0.7f) return MaxRadius * (Age / 0.7f);
            if (Age < 1.1f) return MaxRadius;
            var fade = Age - 0.7f - 0.4f;
            if (fade < 0.9f) return MaxRadius * (1f - fade / 0.9f);
            return 0f;
        }
    }
}
