/*
 * Draws one frame of the game from the engine's public state onto a SkiaSharp canvas. Draw clears
 * to black, applies the field offset and scale, then paints the field layers back to front, ending
 * with the in-field HUD. It then restores the transform, so the title, wave-bonus and game-over
 * text is laid out in raw canvas pixels. Paints and fonts are static and shared. Each routine sets
 * the colour and stroke width it needs before drawing, rather than relying on what an earlier
 * routine left.
 */
using MissileCommand.Game.Entities;
using MissileCommand.Game.Geometry;
using SkiaSharp;

namespace MissileCommand.Game.Rendering;

/// <summary>
/// Pure SkiaSharp draw routines for the game field and HUD. <see cref="FontFor"/> picks the
/// preallocated font that best matches a requested label size.
/// </summary>
public static partial class GameRenderer
{
    /// <summary>
    /// Bold Courier New, falling back to the default typeface when the family lookup returns null.
    /// </summary>
    private static readonly SKTypeface BoldFace =
        SKTypeface.FromFamilyName("Courier New", SKFontStyle.Bold) ?? SKTypeface.Default;

    private static readonly SKTypeface RegularFace =
        SKTypeface.FromFamilyName("Courier New", SKFontStyle.Normal) ?? SKTypeface.Default;

    /// <summary>
    /// One shared text paint; DrawLabel overwrites its colour on every call, so no label inherits
    /// an earlier colour.
    /// </summary>
    private static readonly SKPaint LabelPaint = new() { IsAntialias = true };

    /// <summary>
    /// Draws text with a preallocated font chosen by FontFor, so the requested size picks a bucket
    /// rather than an exact point size.
    /// </summary>
    private static void DrawLabel(SKCanvas canvas, string text, float x, float y, float size,
        SKColor color, SKTextAlign align = SKTextAlign.Left, bool bold = false)
    {
        LabelPaint.Color = color;
        canvas.DrawText(text, x, y, align, FontFor(size, bold), LabelPaint);
    }

    /// <summary>
    /// Thresholds choose the font, so the drawn size can differ from the request. 70 and up gets
    /// 84, 48 to under 70 gets 56, 26 to under 48 gets 28, then 14, 12 and 10, and anything below 9
    /// gets 8. Bold only changes the face at 28 and 14. For example, the battery label at scale 1
    /// asks for 9 and gets the 10 pt font.
    /// </summary>
    private static SKFont FontFor(float size, bool bold)
    {
        if (size >= 70f) return Font84;
        if (size >= 48f) return Font56;
        if (size >= 26f) return bold ? Font28 : Font28Regular;
        if (size >= 13f) return bold ? Font14Bold : Font14;
        if (size >= 11f) return Font12;
        if (size >= 9f) return Font10;
        return Font8;
    }

    /// <summary>
    /// Antialiasing is off, so shapes have hard pixel edges. Callers recolour FillPaint and
    /// StrokePaint before each use.
    /// </summary>
    private static readonly SKPaint FillPaint = new() { IsAntialias = false, Style = SKPaintStyle.Fill };
    private static readonly SKPaint StrokePaint = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
    private static readonly SKPaint ExplosionStroke = new() { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 2f };

    /// <summary>
    /// Created once at fixed sizes; FontFor maps requested sizes onto these.
    /// </summary>
    private static readonly SKFont Font8 = new(BoldFace, 8f);
    private static readonly SKFont Font10 = new(BoldFace, 10f);
    private static readonly SKFont Font12 = new(BoldFace, 12f);
    private static readonly SKFont Font14 = new(RegularFace, 14f);
    private static readonly SKFont Font14Bold = new(BoldFace, 14f);
    private static readonly SKFont Font28 = new(BoldFace, 28f);
    private static readonly SKFont Font28Regular = new(RegularFace, 28f);
    private static readonly SKFont Font56 = new(BoldFace, 56f);
    private static readonly SKFont Font84 = new(BoldFace, 84f);

    /// <summary>
    /// The three-argument SKColor constructor gives full opacity for every palette entry.
    /// </summary>
    private static readonly SKColor SkyColor = new(0, 0, 0);
    private static readonly SKColor GroundColor = new(0, 140, 0);
    private static readonly SKColor CityColor = new(0, 255, 0);
    private static readonly SKColor CityDeadColor = new(40, 40, 40);
    private static readonly SKColor BatteryColor = new(255, 255, 255);
    private static readonly SKColor AbmColor = new(255, 255, 255);
    private static readonly SKColor IcbmColor = new(255, 80, 0);
    private static readonly SKColor SmartBombColor = new(255, 0, 255);
    private static readonly SKColor CrosshairColor = new(255, 255, 0);
    private static readonly SKColor ExplosionInner = new(255, 200, 0);
    private static readonly SKColor ExplosionOuter = new(255, 80, 0);
    private static readonly SKColor MushroomStem = new(90, 85, 80);
    private static readonly SKColor MushroomStemHot = new(255, 140, 40);
    private static readonly SKColor MushroomCap = new(200, 195, 185);
    private static readonly SKColor MushroomCapDark = new(110, 105, 100);
    private static readonly SKColor MushroomFire = new(255, 220, 80);
    private static readonly SKColor MushroomFireCore = new(255, 255, 220);
    private static readonly SKColor Cyan = new(0, 255, 255);

    /// <summary>
    /// Translating by the offset and then scaling puts field point p at offset + p·scale. With
    /// scale 2 and offset (40, 0), field x 100 lands at pixel 240. Save and Restore bracket that
    /// transform, so DrawOverlayHud, run last, works in the raw pixels of info.
    /// </summary>
    public static void Draw(SKCanvas canvas, SKImageInfo info, MissileCommandEngine engine, float scale, float offsetX, float offsetY)
    {
        // Clearing before the transform blackens the whole canvas, including any area outside the
        // scaled field.
        canvas.Clear(SkyColor);
        canvas.Save();
        canvas.Translate(offsetX, offsetY);
        canvas.Scale(scale);

        // Later calls paint over earlier ones, so enemies and interceptors stay visible on top of
        // an explosion.
        DrawGround(canvas, engine);
        DrawCities(canvas, engine);
        DrawBatteries(canvas, engine);
        DrawTrails(canvas, engine);
        DrawExplosions(canvas, engine);
        DrawFliers(canvas, engine);
        DrawEnemies(canvas, engine);
        DrawAbms(canvas, engine);
        DrawCrosshair(canvas, engine);
        DrawHud(canvas, engine);

        canvas.Restore();
        DrawOverlayHud(canvas, info, engine);
    }

    private static void DrawGround(SKCanvas canvas, MissileCommandEngine engine)
    {
        FillPaint.Color = GroundColor;
        canvas.DrawRect(0, engine.GroundY, engine.FieldWidth, engine.GroundDepth + 1, FillPaint);
    }

    private static void DrawCities(SKCanvas canvas, MissileCommandEngine engine)
    {
        foreach (var city in engine.Cities)
        {
            // A live city blinks white while FlashTimer is positive, toggling every 0.1 s of
            // timer. At 0.25, (int)(2.5) = 2 is even, so it draws white; at 0.15, 1 is odd, so it
            // draws green. Dead cities keep the same shape in dark grey.
            var color = city.Alive
                ? (city.FlashTimer > 0 && (int)(city.FlashTimer * 10) % 2 == 0 ? SKColors.White : CityColor)
                : CityDeadColor;
            FillPaint.Color = color;

            float cx = city.Position.X;
            float baseY = city.Position.Y;
            float s = city.DrawScale;

            // The silhouette sits on Position.Y and scales by DrawScale. At scale 1 it is a 16×14
            // base centred on X with two towers reaching 22 and 18 units up.
            canvas.DrawRect(cx - 8 * s, baseY - 14 * s, 16 * s, 14 * s, FillPaint);
            canvas.DrawRect(cx - 5 * s, baseY - 22 * s, 6 * s, 8 * s, FillPaint);
            canvas.DrawRect(cx + 1 * s, baseY - 18 * s, 5 * s, 6 * s, FillPaint);
        }
    }

    private static void DrawBatteries(SKCanvas canvas, MissileCommandEngine engine)
    {
        foreach (var bat in engine.Batteries)
        {
            // Destroyed batteries are skipped entirely, so their magazine count is not drawn
            // either.
            if (bat.Destroyed) continue;
            FillPaint.Color = BatteryColor;

            float cx = bat.Position.X;
            float baseY = bat.Position.Y;
            float s = bat.DrawScale;
            // A 12×10 turret body topped by a 4×8 barrel, bottom edge on Position.Y.
            canvas.DrawRect(cx - 6 * s, baseY - 10 * s, 12 * s, 10 * s, FillPaint);
            canvas.DrawRect(cx - 2 * s, baseY - 18 * s, 4 * s, 8 * s, FillPaint);

            // Magazine count below the turret.
            float labelSize = MathF.Max(7f, 9f * s);
            // The count's baseline sits below the base by the label size plus one scaled unit. At
            // scale 1 that is 9 + 1 = 10; at scale 0.5 the size floors at 7, giving 7.5.
            float labelY = baseY + labelSize + 1f * s;
            DrawLabel(canvas, bat.MissilesRemaining.ToString(), cx, labelY, labelSize, Cyan, SKTextAlign.Center, bold: true);
        }
    }

    /// <summary>
    /// Compares each axis with a 0.01 tolerance: (1, 1) and (1.005, 1) match, but (1, 1) and (1.02,
    /// 1) do not.
    /// </summary>
    private static bool Vector2NearlyEqual(Vector2 a, Vector2 b) =>
        MathF.Abs(a.X - b.X) < 0.01f && MathF.Abs(a.Y - b.Y) < 0.01f;

    /// <summary>
    /// MIRVs are yellow, smart bombs magenta; plain ICBMs alternate colors with FlashPhase.
    /// </summary>
    private static SKColor EnemyColor(EnemyKind kind, int flashPhase) =>
        kind == EnemyKind.Mirv
            ? SKColors.Yellow
            : (kind == EnemyKind.SmartBomb ? SmartBombColor : (flashPhase % 2 == 0 ? SKColors.White : IcbmColor));

    private static void DrawEnemies(SKCanvas canvas, MissileCommandEngine engine)
    {
        foreach (var e in engine.Enemies)
        {
            if (!e.Active) continue;

            // Each enemy head is a dot of radius 2.5; for a plain ICBM, an even FlashPhase draws
            // white and an odd one orange.
            FillPaint.Color = EnemyColor(e.Kind, e.FlashPhase);
            canvas.DrawCircle(e.Position.X, e.Position.Y, 2.5f, FillPaint);

            // Smart bombs get an extra ring of radius 5. Stroke width is reset here because
            // StrokePaint is shared with other routines.
            if (e.Kind == EnemyKind.SmartBomb)
            {
                StrokePaint.Color = SmartBombColor;
                StrokePaint.StrokeWidth = 1f;
                canvas.DrawCircle(e.Position.X, e.Position.Y, 5f, StrokePaint);
            }
        }
    }

    private static void DrawAbms(SKCanvas canvas, MissileCommandEngine engine)
    {
        // Set once before the loop, since nothing inside it changes FillPaint.
        FillPaint.Color = AbmColor;
        foreach (var a in engine.Abms)
        {
            if (!a.Active) continue;
            canvas.DrawCircle(a.Position.X, a.Position.Y, 2f, FillPaint);
        }
    }

    private static void DrawFliers(SKCanvas canvas, MissileCommandEngine engine)
    {
        // Set once for every flier: the bomber shape uses fills only, and the other kind also uses
        // 1-unit strokes.
        FillPaint.Color = SKColors.White;
        StrokePaint.Color = SKColors.White;
        StrokePaint.StrokeWidth = 1f;

        foreach (var f in engine.Fliers)
        {
            if (!f.Active) continue;
            // A bomber is a 20×6 body centred on Position with an 8×4 cabin on top. Any other kind
            // is a 16×4 body with a 6-unit vertical mast and a 10-unit crossbar.
            if (f.Kind == EnemyKind.Bomber)
            {
                canvas.DrawRect(f.Position.X - 10, f.Position.Y - 3, 20, 6, FillPaint);
                canvas.DrawRect(f.Position.X - 4, f.Position.Y - 7, 8, 4, FillPaint);
            }
            else
            {
                canvas.DrawRect(f.Position.X - 8, f.Position.Y - 2, 16, 4, FillPaint);
                canvas.DrawLine(f.Position.X, f.Position.Y - 2, f.Position.X, f.Position.Y - 8, StrokePaint);
                canvas.DrawLine(f.Position.X - 5, f.Position.Y - 5, f.Position.X + 5, f.Position.Y - 5, StrokePaint);
            }
        }
    }

    private static void DrawExplosions(SKCanvas canvas, MissileCommandEngine engine)
    {
        foreach (var ex in engine.Explosions)
        {
            if (!ex.Active) continue;

            // Nuclear blasts go to DrawMushroomCloud and never reach the radius check or circle
            // drawing below.
            if (ex.IsNuclear)
            {
                DrawMushroomCloud(canvas, ex);
                continue;
            }

            float r = ex.CurrentRadius;
            // Radii under 1 unit are skipped. This covers the first moments of an ordinary blast
            // and its tail: the radius hits 0 at age 2.0, while Lifetime runs to 2.1.
            if (r < 1f) continue;
            DrawCircularExplosion(canvas, ex.Position.X, ex.Position.Y, r);
        }
    }

    /// <summary>
    /// Blends each channel, alpha included, with t clamped to 0–1 and results truncated to bytes.
    /// Black to (255, 80, 0) at 0.5 gives (127, 40, 0) with alpha 255.
    /// </summary>
    private static SKColor LerpColor(SKColor a, SKColor b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return new SKColor(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t),
            (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }

    private static void DrawCrosshair(SKCanvas canvas, MissileCommandEngine engine)
    {
        // Hidden outside the Playing phase and whenever the engine reports the crosshair
        // invisible.
        if (engine.Phase != GamePhase.Playing) return;
        if (!engine.CrosshairVisible) return;

        // While FlashTimer is positive the reticle toggles every 0.05 s of timer. At 0.12,
        // (int)(2.4) = 2 gives red; at 0.07, 1 gives yellow.
        var color = engine.FlashTimer > 0 && (int)(engine.FlashTimer * 20) % 2 == 0 ? SKColors.Red : CrosshairColor;
        StrokePaint.Color = color;
        StrokePaint.StrokeWidth = 1f;

        float cx = engine.Crosshair.X;
        float cy = engine.Crosshair.Y;
        // A 16-unit cross and a radius-6 circle, centred on the crosshair in field units.
        canvas.DrawLine(cx - 8, cy, cx + 8, cy, StrokePaint);
        canvas.DrawLine(cx, cy - 8, cx, cy + 8, StrokePaint);
        canvas.DrawCircle(cx, cy, 6, StrokePaint);
    }

    private static void DrawHud(SKCanvas canvas, MissileCommandEngine engine)
    {
        // These positions are field units because the scaled transform is still active. D6
        // zero-pads, so a score of 4250 prints as SCORE 004250.
        DrawLabel(canvas, $"SCORE {engine.Score:D6}", 8, 16, 12, SKColors.White, bold: true);
        // Right-side labels sit at fixed offsets from FieldWidth and are left-aligned, not
        // measured, so longer text extends toward the right edge.
        DrawLabel(canvas, $"WAVE {engine.Wave}", engine.FieldWidth - 58, 16, 12, SKColors.White, bold: true);
        // The bonus line appears only when there is at least one bonus city.
        if (engine.BonusCities > 0)
        {
            DrawLabel(canvas, $"BONUS CITIES {engine.BonusCities}", 8, 30, 12, SKColors.White, bold: true);
        }

        DrawLabel(canvas, $"{engine.ScoreMultiplier}X", engine.FieldWidth - 28, 30, 12, SKColors.White, bold: true);
    }

    private static void DrawOverlayHud(SKCanvas canvas, SKImageInfo info, MissileCommandEngine engine)
    {
        // Overlay text is centred at half of info.Width and placed at fractions of info.Height, in
        // raw canvas pixels.
        float cx = info.Width / 2f;

        var textFill = SKColors.White;
        var sub = Cyan;

        var phase = engine.Phase;
        if (phase == GamePhase.Title)
        {
            // Alpha pulses between 0.4 and 1.0 of full as 0.7 + 0.3·sin(3·TitlePulse). When the
            // sine is 0, alpha is (byte)178.5 = 178.
            float pulse = 0.7f + 0.3f * MathF.Sin(engine.TitlePulse * 3f);
            textFill = textFill.WithAlpha((byte)(255 * pulse));
            // Size 84 selects the 84 pt bold font. The unbolded size-28 lines below get the
            // regular 28 pt face.
            DrawLabel(canvas, "MISSILE COMMAND", cx, info.Height * 0.30f, 84, textFill, SKTextAlign.Center, bold: true);
            DrawLabel(canvas, "DEFEND YOUR CITIES", cx, info.Height * 0.30f + 72, 28, sub, SKTextAlign.Center);
            DrawLabel(canvas, "CLICK TO START", cx, info.Height * 0.62f, 28, sub, SKTextAlign.Center);
            DrawLabel(canvas, "MOUSE TO AIM  |  LEFT CLICK TO FIRE", cx, info.Height * 0.62f + 40, 28, sub, SKTextAlign.Center);
        }
        else if (phase == GamePhase.WaveBonus)
        {
            // StatusMessage supplies the headline; size 56 selects the 56 pt font.
            DrawLabel(canvas, engine.StatusMessage, cx, info.Height * 0.40f, 56, textFill, SKTextAlign.Center, bold: true);
            DrawLabel(canvas, $"SCORE {engine.Score}", cx, info.Height * 0.40f + 48, 28, sub, SKTextAlign.Center);
        }
        else if (phase == GamePhase.GameOver)
        {
            // Scores here print without padding, unlike the six-digit score in the field HUD.
            DrawLabel(canvas, "THE END", cx, info.Height * 0.38f, 56, SKColors.Red, SKTextAlign.Center, bold: true);
            DrawLabel(canvas, $"FINAL SCORE {engine.Score}", cx, info.Height * 0.38f + 48, 28, sub, SKTextAlign.Center);
            DrawLabel(canvas, $"HIGH SCORE {engine.HighScore}", cx, info.Height * 0.38f + 84, 28, sub, SKTextAlign.Center);
            DrawLabel(canvas, "CLICK / TAP TO PLAY AGAIN", cx, info.Height * 0.65f, 28, sub, SKTextAlign.Center);
        }
    }
}
