/*
 * Shows up to 100 recent reports as rows under a header with a refresh button. The constructor
 * subscribes to the shell watcher's Finished event and starts a load. Each load passes the fetched
 * reports to the watcher, then rebuilds the list, so any finished report triggers another reload.
 */
using System;
using System.Threading.Tasks;
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static Bralalin.Windows.Ui.U;

namespace Bralalin.Windows.Views;

/// <summary>
/// Siparişler — son raporların listesi. Çalışan raporlar izlenir; biri bittiğinde
/// liste yeniden yüklenir.
/// </summary>
public sealed class OrdersView : UserControl, IDisposable
{
    private readonly StackPanel _list = V(10);

    public OrdersView()
    {
        var head = new Grid();
        head.Children.Add(V(4, Title(Loc.T("nav.orders")), Muted(Loc.T("orders.sub"), 15)));
        var refresh = Ghost(Loc.T("orders.refresh"), Load, "\uE72C");
        refresh.HorizontalAlignment = HorizontalAlignment.Right;
        refresh.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(refresh);

        Content = Page(V(22, head, _list));

        // The shared watcher holds this handler until Dispose removes it.
        ShellView.Current.Watcher.Finished += OnFinished;
        Busy(null, Load);
    }

    private void OnFinished(ReportOut report) => Busy(null, Load);

    private async Task Load()
    {
        var reports = await Api.Reports(100);
        ShellView.Current.Watcher.WatchAll(reports);

        // The list is cleared only after the fetch returns, so old rows stay visible while
        // loading.
        _list.Children.Clear();
        if (reports.Count == 0)
            _list.Children.Add(Card(Muted(Loc.T("ov.none"), 14), 22));
        foreach (var r in reports)
            _list.Children.Add(OverviewView.Row(r, r.InProgress));
    }

    public void Dispose() => ShellView.Current.Watcher.Finished -= OnFinished;
}
