/*
 * Accounts view code-behind; it only loads its XAML.
 */
namespace BririRo.App.Views;
public partial class AccountsView
{
    public AccountsView() { InitializeComponent(); }
}
