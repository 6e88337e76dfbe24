/*
 * Empty view model with no members; it carries no state or behavior.
 */
namespace Wpf.Ui.Demo.ViewModels;

public class DashboardViewModel
{
}
