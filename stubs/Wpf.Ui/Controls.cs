// Stand-in for the WPF-UI library (package WPF-UI), which the package registry here does not serve.
// It holds only the types that the launcher uses, as plain WPF controls.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Common.Interfaces
{
    public interface INavigableView<out T>
    {
        T ViewModel { get; }
    }
}

namespace Wpf.Ui.Controls
{
    public class UiWindow : System.Windows.Window { }

    public class UiPage : Page { }

    public class Button : System.Windows.Controls.Button { }

    public class NavigationStore : Control { }

    // Indeterminate progress, running while the control is visible.
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsIndeterminate = true;
        }
    }
}
