/*
 * Code-behind that only loads the contacts view's XAML markup.
 */
using System.Windows.Controls;

namespace Selvinor.Crm.App.Views;

public partial class ContactsView : UserControl
{
    public ContactsView() => InitializeComponent();
}
