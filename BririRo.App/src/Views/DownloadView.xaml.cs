/*
 * Download view code-behind; it only loads its XAML markup.
 */
namespace BririRo.App.Views;
public partial class DownloadView
{
    public DownloadView() { InitializeComponent(); }
}
