using MissileCommand.Game.Entities;
using SkiaSharp;

namespace MissileCommand.Game.Rendering;

/// <summary>
/// Trails and blasts: the routines that <see cref="Draw"/> and DrawExplosions call.
/// </summary>
public static partial class GameRenderer
{
    private static void DrawTrails(SKCanvas canvas, MissileCommandEngine engine)
    {
        StrokePaint.StrokeWidth = 1f;

        float trailLength = engine.GetEnemyContrailLength();
        foreach (var e in engine.Enemies)
        {
            if (!e.Active) continue;
            var tail = MissileCommandEngine.ComputeEnemyContrailTail(e, trailLength);
            if (Vector2NearlyEqual(tail, e.Position)) continue;
            StrokePaint.Color = EnemyColor(e.Kind, e.FlashPhase);
            canvas.DrawLine(tail.X, tail.Y, e.Position.X, e.Position.Y, StrokePaint);
        }

        foreach (var remnant in engine.ContrailRemnants)
        {
            if (!remnant.Active || Vector2NearlyEqual(remnant.Head, remnant.Tail)) continue;
            // A frozen ICBM trail keeps the orange of its odd flash phase rather than flickering.
            var alpha = 1f - Math.Clamp(remnant.Age / remnant.Lifetime, 0f, 1f);
            StrokePaint.Color = EnemyColor(remnant.Kind, 1).WithAlpha((byte)(255 * alpha));
            canvas.DrawLine(remnant.Tail.X, remnant.Tail.Y, remnant.Head.X, remnant.Head.Y, StrokePaint);
        }

        StrokePaint.Color = AbmColor;
        foreach (var abm in engine.Abms)
        {
            if (!abm.Active || abm.BatteryIndex >= engine.Batteries.Count) continue;
            var from = engine.Batteries[abm.BatteryIndex].Position;
            if (Vector2NearlyEqual(from, abm.Position)) continue;
            canvas.DrawLine(from.X, from.Y, abm.Position.X, abm.Position.Y, StrokePaint);

            // A small X marks where the missile will burst.
            canvas.DrawLine(abm.Target.X - 2, abm.Target.Y - 2, abm.Target.X + 2, abm.Target.Y + 2, StrokePaint);
            canvas.DrawLine(abm.Target.X - 2, abm.Target.Y + 2, abm.Target.X + 2, abm.Target.Y - 2, StrokePaint);
        }
    }

    private static void DrawCircularExplosion(SKCanvas canvas, float x, float y, float r)
    {
        FillPaint.Color = ExplosionOuter;
        canvas.DrawCircle(x, y, r, FillPaint);
        FillPaint.Color = ExplosionInner;
        canvas.DrawCircle(x, y, r * 0.6f, FillPaint);
        ExplosionStroke.Color = ExplosionInner;
        canvas.DrawCircle(x, y, r, ExplosionStroke);
    }

    /// <summary>
    /// A ground blast: a stem standing on the impact point under a cap with a fire core, all
    /// scaled by the blast's radius and cooling from fire colours to smoke as it ages.
    /// </summary>
    private static void DrawMushroomCloud(SKCanvas canvas, Explosion ex)
    {
        float r = ex.CurrentRadius;
        if (r < 1f) return;

        float cool = ex.Age / ex.Lifetime;
        float x = ex.Position.X;
        float groundY = ex.Position.Y;
        float capY = groundY - r * 1.3f;

        FillPaint.Color = LerpColor(MushroomStemHot, MushroomStem, cool);
        canvas.DrawRect(x - r * 0.18f, capY, r * 0.36f, groundY - capY, FillPaint);

        FillPaint.Color = LerpColor(MushroomFire, MushroomCap, cool);
        canvas.DrawOval(x, capY, r, r * 0.55f, FillPaint);

        FillPaint.Color = LerpColor(MushroomFireCore, MushroomCapDark, cool);
        canvas.DrawOval(x, capY + r * 0.1f, r * 0.45f, r * 0.25f, FillPaint);
    }
}
