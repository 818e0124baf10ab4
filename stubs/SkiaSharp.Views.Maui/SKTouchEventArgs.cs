// Stand-in for the touch types of SkiaSharp.Views.Maui, which the package registry does not serve.
namespace SkiaSharp.Views.Maui;

public enum SKTouchAction
{
    Pressed,
    Moved,
    Released,
}

public enum SKMouseButton
{
    Unknown,
    Left,
}

public sealed class SKTouchEventArgs : EventArgs
{
    public SKTouchEventArgs(SKTouchAction type, SKMouseButton mouseButton, SKPoint location, bool inContact)
    {
        ActionType = type;
        MouseButton = mouseButton;
        Location = location;
        InContact = inContact;
    }

    public SKTouchAction ActionType { get; }
    public SKMouseButton MouseButton { get; }
    public SKPoint Location { get; }
    public bool InContact { get; }
    public bool Handled { get; set; }
}
