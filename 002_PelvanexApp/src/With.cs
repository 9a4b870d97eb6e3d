namespace Pelvanex.App;

static class WithExtension
{
    /// Changes a freshly made object in place and hands it back, so it can be set up inside an expression.
    public static T With<T>(this T x, Action<T> change)
    {
        change(x);
        return x;
    }
}
