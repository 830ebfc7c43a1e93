/*
 * Pack import view code-behind; it only loads its XAML.
 */
namespace BririRo.App.Views;
public partial class PackImportView
{
    public PackImportView() { InitializeComponent(); }
}
