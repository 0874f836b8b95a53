// Stand-in for WinUI's ConnectedAnimationService, which Uno Platform 7 leaves unimplemented (it
// throws NotImplementedException). Declared in the app's namespace, it takes the place of the
// platform's in Home and Detail. It hands a prepared animation on to the next page but draws none,
// so TryStart reports that no animation started.
namespace AppStat.Windows;

public sealed class ConnectedAnimationService
{
    private static readonly ConnectedAnimationService Current = new();

    private readonly Dictionary<string, ConnectedAnimation> animations = [];

    public static ConnectedAnimationService GetForCurrentView() => Current;

    public ConnectedAnimation PrepareToAnimate(string key, UIElement source) => animations[key] = new ConnectedAnimation();

    public ConnectedAnimation? GetAnimation(string key) => animations.Remove(key, out var animation) ? animation : null;
}

public sealed class ConnectedAnimation
{
    public bool TryStart(UIElement destination) => false;
}
