/*
 * Polls the licence check on a WinForms timer every five seconds until the software is activated.
 * Demarre creates at most one timer. Each tick runs Licence.PollingActivation on a worker thread
 * and then acts on its result: it keeps polling, stops and raises ActivationReussie, or stops for
 * good.
 */
namespace ZalriTix.Fenetres;

using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Commun;

/// <summary>Vérifie périodiquement si la licence vient d'être enregistrée, et signale l'activation du logiciel à ce moment.</summary>
public static class ActivationAuto
{
    private static Timer? _timer;
    private static bool _enCours;

    /// <summary>Activation réussie : la fenêtre Licence affiche son succès à la réception de cet événement.</summary>
    public static event Action? ActivationReussie;

    public static void Demarre()
    {
        // A second call while a timer exists does nothing, so the handler is never attached twice.
        if (_timer is not null)
            return;
        _timer = new Timer { Interval = 5000 };
        _timer.Tick += async (s, e) =>
        {
            // A tick can fire while the previous poll is still awaited; _enCours makes that tick
            // return at once, so polls never overlap.
            if (_enCours)
                return;
            if (Globales.gbActivé)
            {
                _timer!.Stop();
                return;
            }
            _enCours = true;
            int r;
            try
            {
                r = await Task.Run(Licence.PollingActivation);
            }
            finally
            {
                _enCours = false;
            }
            // Any result other than 1 or -1 leaves the timer running, and the check is tried again
            // on the next tick.
            if (r == 1)
            {
                _timer!.Stop();
                ActivationReussie?.Invoke();
            }
            else if (r == -1)        // on arrête de poller
            {
                _timer!.Stop();
                _timer = null;
            }
        };
        _timer.Start();
    }
}
