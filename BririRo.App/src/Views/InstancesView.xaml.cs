/*
 * Instances view code-behind; it only loads its XAML.
 */
namespace BririRo.App.Views;
public partial class InstancesView
{
    public InstancesView() { InitializeComponent(); }
}
