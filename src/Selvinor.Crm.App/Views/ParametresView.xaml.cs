/*
 * Code-behind that only loads the settings view's XAML markup.
 */
using System.Windows.Controls;

namespace Selvinor.Crm.App.Views;

public partial class ParametresView : UserControl
{
    public ParametresView() => InitializeComponent();
}
