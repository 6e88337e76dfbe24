/*
 * Builds the window from its XAML, then shows a dashboard page with a new view model in its root
 * frame.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Common;
using Wpf.Ui.Demo.ViewModels;
using Wpf.Ui.Demo.Views.Pages;

namespace Wpf.Ui.Demo.Views.Windows
{
    /// <summary>
    /// Interaction logic for StoreWindow.xaml
    /// </summary>
    public partial class StoreWindow
    {
    public StoreWindow()
    {
      InitializeComponent();
      // RootFrame is created by InitializeComponent, so navigation has to come after it.
      RootFrame.Navigate(new Dashboard(new DashboardViewModel()));
    }
    }
}
