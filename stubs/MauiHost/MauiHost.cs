// Stand-in for the MAUI platform (Windows, where the app runs), which no machine here has: it starts
// the app as a platform would, creates its window, lays pages out and feeds them input read as
// commands, one a line. It does the platform's part and no more; the app's own code does the rest.
using System.Globalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using MissileCommand;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace MauiHost;

public sealed class Host
{
    private readonly TextWriter _out;
    private readonly MainLoop _loop;
    private readonly HashSet<SKCanvasView> _watchedViews = new();
    private SKImage? _lastFrame;

    private Host(TextWriter output)
    {
        _out = output;
        _loop = new MainLoop();
        DispatcherProvider.SetCurrent(_loop);
        HostFileSystem.Install();

        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();
        // The window gets a fixed 800 by 600 frame and then the Created and Activated calls, where
        // a platform would take its size and these lifecycle events from the operating system.
        Window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        ((IWindow)Window).FrameChanged(new Rect(0, 0, 800, 600));
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        _out.WriteLine($"window: {Window.Title}");
        Settle();
    }

    public Window Window { get; }

    /// <summary>The last modal page, else the window's page (a Shell's current page).</summary>
    public Page TopPage
    {
        get
        {
            var modals = Window.Navigation.ModalStack;
            if (modals.Count > 0)
                return modals[^1];
            return Window.Page is Shell shell ? shell.CurrentPage : Window.Page!;
        }
    }

    public static Host Start(TextWriter output) => new(output);

    /// <summary>Carries out one command line; one that cannot be carried out says why.</summary>
    public void Execute(string line)
    {
        var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        var rest = words.Length > 1 ? words[1].Trim() : "";
        try
        {
            switch (words[0])
            {
                case "wait": _loop.RunFor(TimeSpan.FromSeconds(Number(rest))); break;
                case "size": Resize(rest); break;
                case "move": Pointer(rest, click: false); break;
                case "click": Pointer(rest, click: true); break;
                case "tap": Tap(rest); break;
                case "set": Set(rest); break;
                case "show": Show(); break;
                case "shot": Shot(rest); break;
                default: throw new InvalidOperationException($"unknown command '{words[0]}'");
            }
        }
        catch (Exception ex)
        {
            _out.WriteLine($"{words[0]}: {ex.Message}");
        }

        Settle();
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    private (double, double) Pair(string text)
    {
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            throw new FormatException("two numbers wanted");
        return (Number(parts[0]), Number(parts[1]));
    }

    private void Resize(string args)
    {
        var (w, h) = Pair(args);
        ((IWindow)Window).FrameChanged(new Rect(0, 0, w, h));
    }

    private void Pointer(string args, bool click)
    {
        var (x, y) = Pair(args);
        var view = Descendants(TopPage).OfType<SKCanvasView>().FirstOrDefault()
            ?? throw new InvalidOperationException("no game view on the top page");
        var origin = Origin(view);
        var location = new SKPoint((float)(x - origin.X), (float)(y - origin.Y));
        ISKCanvasView canvas = view;
        if (click)
        {
            // A click here is a Pressed followed by a Released at the same point, always as the
            // left button and with no Moved between them, where a real pointer reports whatever
            // the device did.
            canvas.OnTouch(new SKTouchEventArgs(SKTouchAction.Pressed, SKMouseButton.Left, location, true));
            canvas.OnTouch(new SKTouchEventArgs(SKTouchAction.Released, SKMouseButton.Left, location, false));
        }
        else
        {
            canvas.OnTouch(new SKTouchEventArgs(SKTouchAction.Moved, SKMouseButton.Left, location, false));
        }
    }

    private void Tap(string text)
    {
        var button = Descendants(TopPage).OfType<Button>().FirstOrDefault(b => b.Text == text)
            ?? throw new InvalidOperationException($"no button '{text}' on the top page");
        ((IButton)button).Clicked();
    }

    private void Set(string args)
    {
        var parts = args.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
            throw new FormatException("a name and a value wanted");
        switch (TopPage.FindByName(parts[0]))
        {
            case Slider slider: slider.Value = Number(parts[1]); break;
            case Switch toggle: toggle.IsToggled = bool.Parse(parts[1]); break;
            default: throw new InvalidOperationException($"no slider or switch '{parts[0]}' on the top page");
        }
    }

    private void Show()
    {
        var page = TopPage;
        _out.WriteLine($"page: {page.GetType().Name}");
        foreach (var element in Descendants(page))
        {
            if (element is Label label)
                _out.WriteLine($"label: {label.Text}");
            else if (element is Button button)
                _out.WriteLine($"button: {button.Text}");
        }
    }

    private void Shot(string file)
    {
        var frame = _lastFrame ?? throw new InvalidOperationException("no frame painted yet");
        using var data = frame.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = File.Create(file);
        data.SaveTo(stream);
        _out.WriteLine($"shot: {file} {frame.Width}x{frame.Height}");
    }

    /// <summary>
    /// Runs posted work, then lays the top page out at the window's size; without platform
    /// handlers MAUI arranges no child itself.
    /// </summary>
    private void Settle()
    {
        _loop.RunPending();
        var page = TopPage;
        Arrange(page, new Rect(0, 0, Window.Width, Window.Height));
        foreach (var view in Descendants(page).OfType<SKCanvasView>())
        {
            // The host keeps each frame the game view paints, for shot.
            if (_watchedViews.Add(view))
                view.PaintSurface += (_, e) => { _lastFrame?.Dispose(); _lastFrame = e.Surface.Snapshot(); };
        }
    }

    private static void Arrange(IView view, Rect bounds)
    {
        view.Measure(bounds.Width, bounds.Height);
        view.Arrange(bounds);
        if (view is ICrossPlatformLayout layout)
        {
            layout.CrossPlatformMeasure(bounds.Width, bounds.Height);
            layout.CrossPlatformArrange(new Rect(0, 0, bounds.Width, bounds.Height));
        }

        if (view is IVisualTreeElement element)
        {
            foreach (var child in element.GetVisualChildren().OfType<IView>())
                Arrange(child, child.Frame);
        }
    }

    private static Point Origin(VisualElement view)
    {
        double x = 0, y = 0;
        for (Element? e = view; e is VisualElement v && e is not Page; e = e.Parent)
        {
            x += v.Frame.X;
            y += v.Frame.Y;
        }
        return new Point(x, y);
    }

    private static IEnumerable<Element> Descendants(Element root)
    {
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
}
