using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Common;

namespace Wpf.Ui.Demo.Views.Windows
{
    /// <summary>
    /// Interaction logic for StoreWindow.xaml
    /// </summary>
    public partial class StoreWindow
    {
    public StoreWindow()
    {
      // Builds the XAML layout; RootNavigation and RootFrame stay null until this runs.
      InitializeComponent();
    }
    }
}
