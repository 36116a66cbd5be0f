/*
 * Declares two inheritable attached properties for navigation, an integer counter and a collapsed
 * flag, with matching static getters and setters for XAML.
 */
namespace Selvinor.Crm.App.Controls;

using System.Windows;

/// <summary>Propriétés attachées héritées : compteur et état replié de la navigation.</summary>
public static class Nav
{
    /// <summary>
    /// Because of the Inherits option, a value set on a container flows down to every descendant
    /// that does not set its own value. One Set on the navigation root therefore reaches every item
    /// under it. The default is 0.
    /// </summary>
    public static readonly DependencyProperty CompteurProperty =
        DependencyProperty.RegisterAttached("Compteur", typeof(int), typeof(Nav),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.Inherits));
    public static int GetCompteur(DependencyObject o) => (int)o.GetValue(CompteurProperty);
    public static void SetCompteur(DependencyObject o, int v) => o.SetValue(CompteurProperty, v);

    /// <summary>
    /// This also inherits and defaults to false, so items read the collapsed state from their
    /// nearest ancestor that sets it.
    /// </summary>
    public static readonly DependencyProperty ReplieProperty =
        DependencyProperty.RegisterAttached("Replie", typeof(bool), typeof(Nav),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static bool GetReplie(DependencyObject o) => (bool)o.GetValue(ReplieProperty);
    public static void SetReplie(DependencyObject o, bool v) => o.SetValue(ReplieProperty, v);
}
