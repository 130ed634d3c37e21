// Stand-in for the suite's UI base library (Lleap.Ui.Base), which can't be had: the base classes of the
// module's views and resource dictionaries. The suite records every click for its logs; here it goes to trace output.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Lleap.Ui.Base.Bases
{
    public class LleapBaseResourceDictionary : ResourceDictionary
    {
        protected void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            ClickLog.Record(sender, e);
        }
    }

    internal static class ClickLog
    {
        internal static void Record(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            Trace.WriteLine(string.Format("Click: {0} {1} ({2})", sender?.GetType().Name, element?.Name, e?.RoutedEvent?.Name));
        }
    }
}

namespace Lleap.Ui.Base.Bases.UserControls
{
    public class LleapBaseSpecialIotUserControl : UserControl
    {
        protected void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            ClickLog.Record(sender, e);
        }
    }
}
