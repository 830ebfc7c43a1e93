/*
 * Code-behind that does nothing beyond loading the XAML-defined component tree.
 */
using System.Windows.Controls;

namespace BririRo.App.Views;

public partial class WorldManagerView : UserControl
{
    public WorldManagerView()
    {
        InitializeComponent();
    }
}
