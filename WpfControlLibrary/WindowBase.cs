/*
 * Every derived window reports a screen view under its runtime type name when it is constructed.
 */
namespace WpfControlLibrary
{
    public class WindowBase
        : System.Windows.Window
    {
        public WindowBase() : base()
        {
            Analytics.Client.TrackScreenView(this.GetType().Name);
        }
    }
}
