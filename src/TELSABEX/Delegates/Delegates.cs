/*
 * Callback signatures taking nothing, a double or a string.
 */
namespace TELSABEX.Delegates
{
    internal delegate void Notify();

    internal delegate void NotifyDouble(double d);

    public delegate void NotifyString(string s);
}
