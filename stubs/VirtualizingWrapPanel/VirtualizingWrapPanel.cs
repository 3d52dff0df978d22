// Stand-in for the VirtualizingWrapPanel package's panel (package not served): a plain wrap panel
// usable as an ItemsPanel; it does not virtualize.
using System.Windows.Controls;

namespace WpfToolkit.Controls
{
    public class VirtualizingWrapPanel : WrapPanel
    {
    }
}
