/*
 * Shows one card holding a sign-in or sign-up form and, below it, buttons for test accounts. Build
 * fills _form for the mode held in _signUp. The toggle link flips that flag and calls Build again,
 * which creates fresh controls. The constructor starts LoadDevUsers without awaiting it, so _dev
 * fills in after the view appears, or stays empty. Every successful path, whether a form submit or
 * a test-account button, ends in App.Window.ShowShell.
 */
using System;
using System.Threading.Tasks;
using Bralalin.Windows.Core;
using Bralalin.Windows.Ui;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using VirtualKey = Windows.System.VirtualKey;

namespace Bralalin.Windows.Views;

/// <summary>Sign-in with email and password, account creation, and the test accounts that a
/// development server lists.</summary>
public sealed class LoginView : UserControl
{
    private readonly StackPanel _form = U.V(16);
    private readonly StackPanel _dev = U.V(10);
    /// <summary>
    /// False means sign-in mode. Build reads it on every call to decide which fields, labels and
    /// Enter target to create.
    /// </summary>
    private bool _signUp;

    public LoginView()
    {
        Build();
        var card = U.Card(U.V(26, _form, _dev), 32);
        card.MaxWidth = 460;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        Content = new ScrollViewer { Content = new Border { Padding = new Thickness(24), Child = card } };
        _ = U.Busy(null, LoadDevUsers);
    }

    /// <summary>Rebuilds the form for the current mode; switching modes starts with empty fields.</summary>
    private void Build()
    {
        var name = U.Field(Loc.T("login.name"));
        var email = U.Field(Loc.T("login.email"));
        // The hint names 10 characters only in sign-up mode, the same minimum the signup route
        // enforces with weak_password. The client itself never checks the length.
        var password = new PasswordBox { Header = Loc.T("login.password"), PlaceholderText = _signUp ? Loc.F("login.pw.hint", 10) : "" };
        var confirm = new PasswordBox { Header = Loc.T("login.confirm") };
        // Addresses and passwords stay left-to-right, like the other address fields.
        foreach (var f in new Control[] { email, password, confirm }) f.FlowDirection = FlowDirection.LeftToRight;

        // Each Build creates its own Submit, which closes over that build's controls, so a rebuilt
        // form never reads the fields of an earlier one.
        async Task Submit()
        {
            var address = email.Text.Trim();
            // The address is trimmed before both tests, so " x@y " passes as "x@y", while "a b@c"
            // is rejected for its inner space. There is no other format check.
            if (!address.Contains('@') || address.Contains(' ')) { App.Window.ShowError(Loc.T("err.email")); return; }
            if (_signUp && password.Password != confirm.Password) { App.Window.ShowError(Loc.T("err.password_mismatch")); return; }
            // The name goes out untrimmed, and only in sign-up mode. Its field is not on the form
            // in sign-in mode.
            if (_signUp) await Api.SignUp(address, password.Password, name.Text);
            else await Api.SignIn(address, password.Password);
            // Reached only when the Api call returns without throwing.
            App.Window.ShowShell();
        }
        var submit = U.Brand(Loc.T(_signUp ? "login.create" : "login.signin"), Submit);
        submit.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Enter in the last field submits, under the same lock as a click.
        (_signUp ? confirm : password).KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter && submit.IsEnabled) _ = U.Busy(submit, Submit);
        };

        var toggle = new HyperlinkButton { Content = Loc.T(_signUp ? "login.to_signin" : "login.to_signup"), Padding = new Thickness(0) };
        // Because Build makes new controls, switching modes discards whatever was typed.
        toggle.Click += (_, _) => { _signUp = !_signUp; Build(); };

        // Clearing first keeps repeated Build calls from stacking one form on another.
        _form.Children.Clear();
        _form.Children.Add(U.V(4, U.Title(Loc.T(_signUp ? "login.signup.title" : "login.title")),
            U.Muted(Loc.T(_signUp ? "login.signup.sub" : "login.sub.pw"), 15)));
        if (_signUp) _form.Children.Add(name);
        _form.Children.Add(email);
        _form.Children.Add(password);
        if (_signUp) _form.Children.Add(confirm);
        _form.Children.Add(submit);
        _form.Children.Add(U.Muted(Loc.T("login.terms"), 12));
        _form.Children.Add(toggle);
    }

    /// <summary>An empty list (a production server) shows nothing.</summary>
    private async Task LoadDevUsers()
    {
        var users = await Api.DevUsers();
        // Returning before the section header is added leaves _dev with no children at all.
        if (users.Count == 0) return;
        _dev.Children.Add(U.Section(Loc.T("login.dev")));
        foreach (var user in users)
        {
            var button = U.Ghost($"{user.Name} · {user.Email}", async () =>
            {
                // Each lambda captures its own loop variable user, so every button signs in its
                // own account.
                await Api.DevLogin(user.Email);
                App.Window.ShowShell();
            });
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            _dev.Children.Add(button);
        }
    }
}
