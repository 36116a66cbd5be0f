/*
 * Draws 56 vertical bars centred on the control's midline, each bar easing toward a target height.
 * Incoming Niveau values feed a scrolling row of targets in _cibles, shifted at most once every 40
 * ms and holding the peak in between. Each render frame, OnFrame moves _amplitudes toward those
 * targets and redraws only when a bar moved. OnRender then paints the amplitudes. The frame hook
 * is attached on Loaded and detached on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Selvinor.Crm.App.Controls;

/// <summary>
/// Oscilloscope d'enregistrement — 56 barres verticales, animées à chaque
/// rendu pour rester vivantes entre deux échantillons de niveau. En garde,
/// la hauteur tombe à ~28 %.
/// </summary>
public sealed class Waveform : FrameworkElement
{
    /// <summary>
    /// Values are clamped to 0..1 in OnNiveauChanged and ignored while Actif is false.
    /// </summary>
    public static readonly DependencyProperty NiveauProperty =
        DependencyProperty.Register(nameof(Niveau), typeof(double), typeof(Waveform),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnNiveauChanged));

    public static readonly DependencyProperty ActifProperty =
        DependencyProperty.Register(nameof(Actif), typeof(bool), typeof(Waveform),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnActifChanged));

    public static readonly DependencyProperty EnGardeProperty =
        DependencyProperty.Register(nameof(EnGarde), typeof(bool), typeof(Waveform),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CouleurActiveProperty =
        DependencyProperty.Register(nameof(CouleurActive), typeof(Brush), typeof(Waveform),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(0x19, 0x80, 0x38)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CouleurGardeProperty =
        DependencyProperty.Register(nameof(CouleurGarde), typeof(Brush), typeof(Waveform),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(0xFF, 0x83, 0x2B)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CouleurReposProperty =
        DependencyProperty.Register(nameof(CouleurRepos), typeof(Brush), typeof(Waveform),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(0xC6, 0xC6, 0xC6)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    private const int Barres = 56;
    /// <summary>
    /// Targets run from oldest at index 0 to newest at the last index; _amplitudes holds the
    /// smoothed heights actually drawn.
    /// </summary>
    private readonly double[] _cibles = new double[Barres];
    private readonly double[] _amplitudes = new double[Barres];
    /// <summary>
    /// Millisecond tick of the last scroll; starting at 0 makes the first accepted level scroll at
    /// once.
    /// </summary>
    private long _dernierPas;

    public Waveform()
    {
        // Rendering is a static event, so unsubscribing on Unloaded stops frames from reaching a
        // detached control.
        Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    public double Niveau
    {
        get => (double)GetValue(NiveauProperty);
        set => SetValue(NiveauProperty, value);
    }

    public bool Actif
    {
        get => (bool)GetValue(ActifProperty);
        set => SetValue(ActifProperty, value);
    }

    public bool EnGarde
    {
        get => (bool)GetValue(EnGardeProperty);
        set => SetValue(EnGardeProperty, value);
    }

    public Brush CouleurActive
    {
        get => (Brush)GetValue(CouleurActiveProperty);
        set => SetValue(CouleurActiveProperty, value);
    }

    public Brush CouleurGarde
    {
        get => (Brush)GetValue(CouleurGardeProperty);
        set => SetValue(CouleurGardeProperty, value);
    }

    public Brush CouleurRepos
    {
        get => (Brush)GetValue(CouleurReposProperty);
        set => SetValue(CouleurReposProperty, value);
    }

    private static void OnNiveauChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (Waveform)d;
        if (!c.Actif)
        {
            return;
        }

        var now = Environment.TickCount64;
        var niveau = Math.Clamp((double)e.NewValue, 0.0, 1.0);
        // Les niveaux arrivent bien plus vite que le ~25 Hz souhaité : on
        // ne fait défiler la courbe qu'à cette cadence ; entre deux pas, le
        // pic récent est conservé en mémoire.
        if (now - c._dernierPas >= 40)
        {
            // Drops slot 0 and moves every target one slot left, so the curve scrolls right to
            // left; two levels 50 ms apart end up in slots 54 and 55.
            Array.Copy(c._cibles, 1, c._cibles, 0, Barres - 1);
            c._cibles[Barres - 1] = niveau;
            c._dernierPas = now;
        }
        else
        {
            // Levels 0.3, 0.7 and 0.4 arriving within one 40 ms window leave 0.7 in the newest
            // slot.
            c._cibles[Barres - 1] = Math.Max(c._cibles[Barres - 1], niveau);
        }
    }

    private static void OnActifChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var c = (Waveform)d;
        if (!(bool)e.NewValue)
        {
            // Only the targets are cleared; OnFrame then eases the drawn bars down to the idle
            // floor.
            Array.Clear(c._cibles);
        }
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var changement = false;
        for (var i = 0; i < Barres; i++)
        {
            // The 0.03 floor keeps a thin line visible; in guard mode a target of 0.5 becomes
            // 0.14.
            var cible = Actif ? Math.Max(0.03, _cibles[i]) : 0.03;
            if (EnGarde)
            {
                cible *= 0.28;
            }

            // Each frame covers 28% of the remaining gap, so a bar rising from 0 toward 1 reads
            // 0.28, then about 0.48. Steps of 0.0005 or less are skipped, so settled bars cause no
            // redraw.
            var delta = (cible - _amplitudes[i]) * 0.28;
            if (Math.Abs(delta) > 0.0005)
            {
                _amplitudes[i] += delta;
                changement = true;
            }
        }

        if (changement)
        {
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var largeur = ActualWidth;
        var hauteur = ActualHeight;
        if (largeur <= 0 || hauteur <= 0)
        {
            return;
        }

        var pinceau = !Actif ? CouleurRepos : EnGarde ? CouleurGarde : CouleurActive;
        var pas = largeur / Barres;
        // A 280-wide control gives 5 per slot and 2.6-wide bars offset by 1.2; the width never
        // drops below 2.
        var epaisseur = Math.Max(2.0, pas * 0.52);
        var centre = hauteur / 2.0;

        for (var i = 0; i < Barres; i++)
        {
            var amplitude = _amplitudes[i];
            // Height minus 4 leaves a margin; amplitude 0.5 at height 104 gives a half height of
            // 25, and a bar is never shorter than 2.
            var demiHauteur = Math.Max(2.0, amplitude * (hauteur - 4.0)) / 2.0;
            var x = i * pas + (pas - epaisseur) / 2.0;
            // Active bars run from 0.45 to 1 opacity with their amplitude; idle ones use a flat
            // 0.6.
            var opacite = Actif ? 0.45 + amplitude * 0.55 : 0.6;
            dc.PushOpacity(opacite);
            dc.DrawRectangle(pinceau, null, new Rect(
                Math.Round(x),
                Math.Round(centre - demiHauteur),
                Math.Round(epaisseur),
                Math.Round(demiHauteur * 2)));
            // Popping after each bar stops the opacities from multiplying across bars.
            dc.Pop();
        }
    }
}
