// Stand-in for the SimHub host's button style: a plain WPF button.
using System.Windows.Controls;

namespace SimHub.Plugins.Styles
{
    public class SHButtonSecondary : Button
    {
    }
}
