// Stand-in for the host's styled WPF controls that the settings page uses.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    public class SHTabControl : TabControl
    {
    }

    public class SHTabItem : TabItem
    {
    }

    public class SHButtonPrimary : Button
    {
    }
}
