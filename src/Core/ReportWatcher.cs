using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Bralalin.Windows.Ui;

namespace Bralalin.Windows.Core;

// Osserva le misurazioni in corso e avvisa (toast) quando finiscono. Le
// misurazioni seguite sono ricordate sul disco, così il controllo riparte
// alla prossima apertura.
public sealed class ReportWatcher : IDisposable
{
    public event Action<ReportOut> Finished;

    readonly DispatcherQueueTimer _timer;
    readonly HashSet<string> _watching = [];
    bool _polling;

    public ReportWatcher()
    {
        // Must be built on a thread with a DispatcherQueue, and ticks then run on that same
        // thread.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(5);
        _timer.Tick += async (_, _) => await Poll();
        // Ereditate da una sessione precedente: l'app può essersi chiusa col
        // monitoraggio in corso.
        foreach (var id in AppSettings.Current.PendingReports) _watching.Add(id);
        if (_watching.Count > 0) _timer.Start();
    }

    public void Watch(string reportId)
    {
        // Ricordato anche sul disco: se l'app si chiude col monitoraggio
        // ancora in corso, alla riapertura riparte il controllo.
        if (_watching.Add(reportId)) Remember();
        // Restarts the timer that Poll stops when the list runs empty.
        if (!_timer.IsRunning) _timer.Start();
    }

    void Remember()
    {
        try
        {
            AppSettings.Current.PendingReports = [.. _watching];
            AppSettings.Current.Save();
        }
        catch (System.IO.IOException) { /* memoria accessoria: nessun errore da mostrare */ }
    }

    // Svuota l'elenco delle misurazioni ricordate sul disco.
    public static void Forget()
    {
        if (AppSettings.Current.PendingReports.Count == 0) return;
        AppSettings.Current.PendingReports = [];
        try { AppSettings.Current.Save(); }
        catch (System.IO.IOException) { /* memoria accessoria */ }
    }

    public void WatchAll(IEnumerable<ReportSummary> reports)
    {
        foreach (var r in reports.Where(r => r.InProgress)) Watch(r.Id);
    }

    async Task Poll()
    {
        // A tick can arrive while an earlier poll is still awaiting the API; this flag skips it so
        // no report is polled twice at once.
        if (_polling) return;
        _polling = true;
        try
        {
            // Iterates a copy because finished or gone reports are removed inside the loop.
            foreach (var id in _watching.ToList())
            {
                ReportOut rep;
                try { rep = await Api.Report(id); }
                catch (ApiException ex) when (ex.Status is 403 or 404)
                { _watching.Remove(id); Remember(); continue; }   // abbonamento revocato o misurazione cancellata
                catch (ApiException) { continue; }                 // errore transitorio: si riprova al giro dopo

                if (rep.InProgress) continue;
                _watching.Remove(id);
                Remember();
                // A finished report without a score shows 0 in the toast.
                if (rep.Status == "done")
                    Activation.Toast(Loc.T("toast.done.title"), Loc.F("toast.done.body", U.Host(rep.Url), rep.Score ?? 0), rep.Id);
                else
                    Activation.Toast(Loc.T("toast.failed.title"), U.Host(rep.Url), rep.Id);
                Finished?.Invoke(rep);
            }
        }
        finally
        {
            _polling = false;
            // With nothing left to watch the timer stops; Watch starts it again.
            if (_watching.Count == 0) _timer.Stop();
        }
    }

    public void Dispose() => _timer.Stop();
}
