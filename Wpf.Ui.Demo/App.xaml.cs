using System.Windows;

namespace Wpf.Ui.Demo;

public partial class App : Application
{
}
