/*
 * Loader install view code-behind; it only loads its XAML.
 */
namespace BririRo.App.Views;
public partial class LoaderInstallView
{
    public LoaderInstallView() { InitializeComponent(); }
}
