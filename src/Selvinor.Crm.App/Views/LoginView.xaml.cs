/*
 * Code-behind that only loads the login view's XAML markup.
 */
using System.Windows.Controls;

namespace Selvinor.Crm.App.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();
}
