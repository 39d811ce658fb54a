/*
 * Builds the settings page in code: a language picker with a save button, a start-with-Windows
 * toggle, an update checker and an about card linking to the web site. The language is only stored
 * when Save is pressed, while the startup toggle stores its value at once. The update section
 * fills its status text and panel only after a check succeeds and finds an update, and then offers
 * an install button that downloads with progress and hands off to the installer.
 */
using System;
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;


namespace Bralalin.Windows.Views;

public sealed class SettingsView : UserControl
{
    public SettingsView()
    {
        var s = AppSettings.Current;

        var lang = new ComboBox { Header = Loc.T("set.lang"), MinWidth = 260 };
        foreach (var (tag, name) in Loc.Languages)
            lang.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        // FindIndex gives -1 when the stored code is not in Loc.Languages, which leaves the box
        // with no selection.
        lang.SelectedIndex = Array.FindIndex(Loc.Languages, l => l.Code == s.Lang);
        var save = U.Brand(Loc.T("set.save"), async () =>
        {
            // With nothing selected the tag falls back to s.Lang, so changed is false and only the
            // save and info message run.
            var tag = (lang.SelectedItem as ComboBoxItem)?.Tag as string ?? s.Lang;
            var changed = tag != s.Lang;
            s.Lang = tag; s.Save();
            if (changed)
            {
                // Syncing the language to the server profile is best-effort: an ApiException is
                // swallowed so the local change still applies.
                try { await Api.SaveProfile(new { lang = tag }); } catch (ApiException) { }
                App.Window.ApplyLanguage();
                // Labels are read once in the constructor, so navigating creates a fresh
                // SettingsView in the new language.
                ShellView.Current.Navigate("settings");
            }
            App.Window.ShowInfo(Loc.T("set.saved"));
        });
        save.HorizontalAlignment = HorizontalAlignment.Left;

        var startup = new ToggleSwitch { Header = Loc.T("set.startup"), IsOn = s.StartWithWindows };
        // Saves and applies on every toggle, independent of the Save button.
        startup.Toggled += (_, _) => { s.StartWithWindows = startup.IsOn; s.Save(); Startup.Apply(); };

        var site = new HyperlinkButton { Content = Loc.T("set.site"), Padding = new(0) };
        site.Click += (_, _) => U.OpenUrl(AppSettings.Current.WebBaseUrl);

        // Updates
        var updStatus = U.Muted("", 13);
        var updPanel = U.V(10);
        var checkUpdates = U.Ghost(Loc.T("set.updates.check"), async () =>
        {
            // Clearing first keeps notes and install buttons from an earlier check from stacking
            // up.
            updPanel.Children.Clear();
            updStatus.Text = Loc.T("set.updates.checking");
            UpdateInfo? info;
            try { info = await Updater.CheckAsync(); }
            catch { updStatus.Text = Loc.T("set.updates.failed"); return; }
            // A null result means no update is offered.
            if (info is null) { updStatus.Text = Loc.T("set.updates.none"); return; }

            updStatus.Text = Loc.F("set.updates.available", info.Version);
            if (!string.IsNullOrWhiteSpace(info.Notes)) updPanel.Children.Add(U.Muted(info.Notes, 13));
            // Maximum 1 means progress is a fraction: a reported 0.5 fills half the bar.
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
            var install = U.Brand(Loc.T("set.updates.install"), async () =>
            {
                bar.Visibility = Visibility.Visible;
                updStatus.Text = Loc.T("set.updates.installing");
                try
                {
                    var path = await Updater.DownloadVerifiedAsync(info, new Progress<double>(v => bar.Value = v));
                    Updater.InstallAndExit(path);
                }
                catch (Exception ex)
                {
                    bar.Visibility = Visibility.Collapsed;
                    // The exception messages "signature" and "hash" get the bad-signature text;
                    // any other failure gets the generic one.
                    updStatus.Text = ex.Message is "signature" or "hash" ? Loc.T("set.updates.badsig") : Loc.T("set.updates.failed");
                }
            });
            install.HorizontalAlignment = HorizontalAlignment.Left;
            updPanel.Children.Add(install);
            updPanel.Children.Add(bar);
        });
        checkUpdates.HorizontalAlignment = HorizontalAlignment.Left;

        Content = U.Page(
            U.V(22,
                U.V(4, U.Title(Loc.T("nav.settings")), U.Muted(Loc.T("set.sub"), 15)),
                U.Card(U.V(10, U.Section(Loc.T("set.lang")), U.Muted(Loc.T("set.lang.sub"), 13), lang)),
                U.Card(U.V(10, startup, U.Muted(Loc.T("set.startup.sub"), 13))),
                save,
                U.Card(U.V(12, U.Section(Loc.T("set.updates")),
                    U.Muted(Loc.F("set.updates.current", Api.AppVersion), 13),
                    checkUpdates, updStatus, updPanel)),
                U.Card(U.V(8, U.Section(Loc.T("set.about")), U.Muted(Loc.F("set.version", Api.AppVersion), 14), site))));
    }
}
