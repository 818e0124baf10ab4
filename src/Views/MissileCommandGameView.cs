using MissileCommand.Game;
using MissileCommand.Game.Audio;
using MissileCommand.Game.Entities;
using MissileCommand.Game.Geometry;
using MissileCommand.Game.Rendering;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace MissileCommand.Views;

/// <summary>
/// The game's canvas: it draws the engine, turns pointer input into field points and ticks the
/// engine from a dispatcher timer while started.
/// </summary>
public sealed class MissileCommandGameView : SKCanvasView
{
    /// <summary>About 60 ticks a second.</summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(1000.0 / 60.0);

    /// <summary>Longest step one tick may advance, so a stall does not leap the game ahead.</summary>
    private const float MaxTickSeconds = 0.1f;

    private readonly MissileCommandEngine _engine;
    private IDispatcherTimer? _timer;
    private DateTime _lastTick;
    private float _scale = 1f;
    private float _offsetX;
    private float _offsetY;

    public MissileCommandGameView(MissileCommandEngine engine, SoundManager soundManager)
    {
        _engine = engine;
        // The engine only names its cues; this is the one place that hands them to the sound manager.
        _engine.SoundRequested += soundManager.Play;
        EnableTouchEvents = true;
        PaintSurface += OnPaintSurface;
        Touch += OnTouch;
    }

    public void Start()
    {
        if (_timer is null)
        {
            _timer = Dispatcher.CreateTimer();
            _timer.Interval = TickInterval;
            _timer.IsRepeating = true;
            _timer.Tick += OnTick;
        }

        // The clock restarts here, so time spent stopped is not played on resume.
        _lastTick = DateTime.UtcNow;
        _timer.Start();
    }

    public void Stop() => _timer?.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        var dt = Math.Min((float)(now - _lastTick).TotalSeconds, MaxTickSeconds);
        _lastTick = now;
        _engine.Update(dt);
        InvalidateSurface();
    }

    private void OnPaintSurface(object? sender, SKPaintSurfaceEventArgs e)
    {
        var info = e.Info;
        _engine.SetViewport(info.Width, info.Height);
        // The field follows the view's aspect, so one scale fits it; the offsets centre what is
        // left over. Both are kept to map input back to field units.
        _scale = Math.Min(info.Width / _engine.FieldWidth, info.Height / _engine.FieldHeight);
        _offsetX = (info.Width - _engine.FieldWidth * _scale) / 2f;
        _offsetY = (info.Height - _engine.FieldHeight * _scale) / 2f;
        GameRenderer.Draw(e.Surface.Canvas, info, _engine, _scale, _offsetX, _offsetY);
    }

    private void OnTouch(object? sender, SKTouchEventArgs e)
    {
        var point = new Vector2((e.Location.X - _offsetX) / _scale, (e.Location.Y - _offsetY) / _scale);
        if (e.ActionType == SKTouchAction.Moved)
        {
            _engine.SetCrosshair(point);
        }
        else if (e.ActionType == SKTouchAction.Pressed)
        {
            if (_engine.Phase is GamePhase.Title or GamePhase.GameOver)
                _engine.StartGame();
            else
                _engine.FireAt(point);
        }

        e.Handled = true;
    }
}
