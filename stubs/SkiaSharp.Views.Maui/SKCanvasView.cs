// Stand-in for SkiaSharp.Views.Maui.Controls, which the package registry does not serve. With no
// MAUI platform there is no native canvas, so the view paints into an offscreen SKSurface itself.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui
{
    /// <summary>Where a platform handler hands the view its input.</summary>
    public interface ISKCanvasView
    {
        void OnTouch(SKTouchEventArgs e);
    }

    public sealed class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : View, ISKCanvasView
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        private SKSurface? _surface;
        private SKImageInfo _surfaceInfo;

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;
        public event EventHandler<SKTouchEventArgs>? Touch;

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        /// <summary>
        /// Paints at once, one pixel a unit of the view's size; the surface is kept between frames
        /// and made anew only when that size changes.
        /// </summary>
        public void InvalidateSurface()
        {
            int width = (int)Width, height = (int)Height;
            if (width <= 0 || height <= 0)
                return;

            if (_surface is null || _surfaceInfo.Width != width || _surfaceInfo.Height != height)
            {
                _surface?.Dispose();
                _surfaceInfo = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
                _surface = SKSurface.Create(_surfaceInfo);
            }

            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(_surface, _surfaceInfo));
            _surface.Canvas.Flush();
        }

        void ISKCanvasView.OnTouch(SKTouchEventArgs e)
        {
            if (EnableTouchEvents)
                Touch?.Invoke(this, e);
        }
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>There are no platform handlers to register here, so the builder is handed back.</summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
