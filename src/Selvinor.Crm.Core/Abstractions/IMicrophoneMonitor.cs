namespace Selvinor.Crm.Core.Abstractions;

/// <summary>
/// Flux de niveau micro en continu, hors appel — alimente les barres du VU-mètre
/// pendant les réglages audio. Volontairement séparé d'<see cref="IMicrophoneTester"/> : le test
/// d'appel produit un <i>enregistrement</i>, la surveillance produit une progression en
/// temps réel.
/// </summary>
public interface IMicrophoneMonitor : IDisposable
{
    /// <param name="deviceIndex">Index NAudio ; -1 = défaut.</param>
    /// <param name="niveau">Appelé ~25 fois/s depuis le thread NAudio ; 0..1.</param>
    void Start(int deviceIndex, Action<double> niveau);
    /// <summary>
    /// Pairs with Start. Level callbacks arrive off the UI thread, so consumers must marshal them
    /// before updating bindings.
    /// </summary>
    void Stop();
}
