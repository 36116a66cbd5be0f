/*
 * Code-behind that only loads the phone view's XAML markup.
 */
using System.Windows.Controls;

namespace Selvinor.Crm.App.Views;

public partial class PosteView : UserControl
{
    public PosteView() => InitializeComponent();
}
