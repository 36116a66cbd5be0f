/*
 * A templated ContentControl for a coloured status dot. Its three dependency properties, a tone
 * string, a dot-only flag and a pulsing flag, are meant to be read by the control's template,
 * which sets its look.
 */
namespace Selvinor.Crm.App.Controls;

using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Pastille : point d'état coloré, avec ou sans texte. L'apparence dépend du ton.
/// </summary>
public sealed class Pastille : ContentControl
{
    /// <summary>
    /// Ton is a free string with the default "neutre". The EtatTon converter produces "danger",
    /// "info", "ok", "alerte" or "neutre" for it.
    /// </summary>
    public static readonly DependencyProperty TonProperty =
        DependencyProperty.Register(nameof(Ton), typeof(string), typeof(Pastille), new PropertyMetadata("neutre"));

    /// <summary>Seulement le point, sans le texte de contenu.</summary>
    public static readonly DependencyProperty PointProperty =
        DependencyProperty.Register(nameof(Point), typeof(bool), typeof(Pastille), new PropertyMetadata(false));

    /// <summary>Point pulsé.</summary>
    public static readonly DependencyProperty VivantProperty =
        DependencyProperty.Register(nameof(Vivant), typeof(bool), typeof(Pastille), new PropertyMetadata(false));

    /// <summary>
    /// Overriding the default style key makes WPF look up this control's own theme style, keyed by
    /// the Pastille type, instead of the inherited ContentControl style.
    /// </summary>
    static Pastille() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Pastille),
        new FrameworkPropertyMetadata(typeof(Pastille)));

    public string Ton { get => (string)GetValue(TonProperty); set => SetValue(TonProperty, value); }
    public bool Point { get => (bool)GetValue(PointProperty); set => SetValue(PointProperty, value); }
    public bool Vivant { get => (bool)GetValue(VivantProperty); set => SetValue(VivantProperty, value); }
}
