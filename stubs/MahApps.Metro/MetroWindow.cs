// Stand-in for the MahApps.Metro package: MetroWindow is a plain WPF Window here.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// Unlike MahApps, this defines no properties such as ShowTitleBar.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
