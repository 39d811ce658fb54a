/*
 * Builds a profile editing page from the shell's current profile, with fields prefilled from it, a
 * save button and a member-since line. Saving sends the field texts to the API, then passes the
 * returned profile to the shell and shows a confirmation.
 */
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Xaml;
using System.Collections.Generic;


namespace Bralalin.Windows.Views;

public sealed class ProfileView : Microsoft.UI.Xaml.Controls.UserControl
{
    public ProfileView()
    {
        var p = ShellView.Current.Me;
        // With no profile loaded, only an error card is shown and no fields are built.
        if (p == null) { Content = U.Page(U.Card(U.Muted(Loc.T("err.generic"), 14), 22)); return; }
        var name = U.Field(Loc.T("prof.name"), p.Name);
        var phone = U.Field(Loc.T("prof.phone"), p.Phone);
        var company = U.Field(Loc.T("prof.company"), p.Company);
        var position = U.Field(Loc.T("prof.position"), p.Position);
        var org = U.Field(Loc.T("prof.org"), p.OrgEmail);
        var email = U.Field(Loc.T("prof.email"), p.Email); email.IsReadOnly = true;
        // These values stay left-to-right even when the page layout runs right-to-left.
        foreach (var t in new[] { phone, org, email }) t.FlowDirection = FlowDirection.LeftToRight;
        var save = U.Brand(Loc.T("prof.save"), async () =>
        {
            // A blank or whitespace-only org email is sent as null. Only it is trimmed; the other
            // texts are sent as typed.
            var fresh = await Api.SaveProfile(new Dictionary<string, string>
            {
                ["name"] = name.Text, ["phone"] = phone.Text, ["company"] = company.Text,
                ["position"] = position.Text, ["org_email"] = string.IsNullOrWhiteSpace(org.Text) ? null! : org.Text.Trim(),
            });
            // The shell stores the profile the server returns, not the local field texts.
            ShellView.Current.SetProfile(fresh);
            App.Window.ShowInfo(Loc.T("prof.saved"));
        });
        save.HorizontalAlignment = HorizontalAlignment.Left;
        Content = U.Page(U.V(22, U.V(4, U.Title(Loc.T("nav.profile")), U.Muted(Loc.T("prof.sub"), 15)), U.Card(U.V(16,
            U.Columns(16, name, phone), U.Columns(16, company, position), U.Columns(16, org, email),
            U.Muted(Loc.F("prof.member", Loc.Date(p.CreatedAt)), 13), save), 22)));
    }
}
