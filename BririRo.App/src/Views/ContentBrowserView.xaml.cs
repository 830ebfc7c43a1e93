/*
 * Content browser view code-behind; it only loads its XAML.
 */
namespace BririRo.App.Views;
public partial class ContentBrowserView
{
    public ContentBrowserView() { InitializeComponent(); }
}
