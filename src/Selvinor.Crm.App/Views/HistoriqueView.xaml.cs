/*
 * Code-behind that only loads the call history view's XAML markup.
 */
using System.Windows.Controls;

namespace Selvinor.Crm.App.Views;

public partial class HistoriqueView : UserControl
{
    public HistoriqueView() => InitializeComponent();
}
