/*
 * Lists the account's sign-in and sign-out events as cards. The constructor starts Load without
 * awaiting it, and Load replaces _list's children only after the fetch returns. An empty result
 * shows a single placeholder card.
 */
using System.Linq;
using System.Threading.Tasks;
using Bralalin.Windows.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using static Bralalin.Windows.Ui.U;

namespace Bralalin.Windows.Views;

/// <summary>
/// Sign-in history: the account's sign-ins and sign-outs, in the order the server gives them.
/// </summary>
public sealed class LoginsView : UserControl
{
    private readonly StackPanel _list = V(10);

    public LoginsView()
    {
        Content = Page(V(22, V(4, Title(Loc.T("nav.logins")), Muted(Loc.T("logins.sub"), 15)), _list));
        _ = Busy(null, Load);
    }

    private async Task Load()
    {
        var logins = await Api.Logins();
        _list.Children.Clear();
        if (logins.Count == 0)
            _list.Children.Add(Card(Muted(Loc.T("logins.none"), 14), 22));
        foreach (var l in logins)
        {
            // Null or empty fields are dropped, so a record without an IP or country simply shows
            // fewer parts, joined by middle dots.
            var details = new[] { Loc.Date(l.CreatedAt), l.Method, l.Ip, l.Country, l.UserAgent }
                .Where(x => !string.IsNullOrEmpty(x));
            _list.Children.Add(Card(V(4,
                Text(Loc.T(l.Event == "logout" ? "logins.out" : "logins.in"), 15, "TextBrush", FontWeights.SemiBold),
                Muted(string.Join(" · ", details), 13)), 16));
        }
    }
}
