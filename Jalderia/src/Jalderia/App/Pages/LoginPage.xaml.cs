/*
 * Button clicks and Enter in the password box all lead into one sign-in routine, which a busy flag
 * keeps from running twice at once. A mode toggle decides whether that routine first creates an
 * account. It then signs in with the same server, email and password and moves to the main page.
 * Failures appear in the error text, and the form is re-enabled either way.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Jalderia.App.Pages;

/// <summary>
/// Server address + account form. Signing in navigates to
/// <see cref="MainPage"/>; any error is shown inline.
/// </summary>
public sealed partial class LoginPage : Page
{
    /// <summary>
    /// Set for the whole of SignInAsync, so repeated clicks or Enter presses are ignored until it
    /// finishes.
    /// </summary>
    bool _busy;
    /// <summary>
    /// False means sign-in mode. ModeButton_Click flips it and relabels the form to match.
    /// </summary>
    bool _registering;

    public LoginPage() => InitializeComponent();

    async void SignInButton_Click(object sender, RoutedEventArgs e) => await SignInAsync();

    void ModeButton_Click(object sender, RoutedEventArgs e)
    {
        _registering = !_registering;
        UsernameBox.Visibility = _registering ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.Content = _registering ? "Create account" : "Sign in";
        ModeButton.Content = _registering ? "Back to sign in" : "Create account";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    async void PasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
        {
            return;
        }
        // Marks Enter as consumed before the awaited call, so the key press does not bubble
        // further.
        e.Handled = true;
        await SignInAsync();
    }

    async Task SignInAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        ErrorText.Visibility = Visibility.Collapsed;
        SignInButton.IsEnabled = false;
        BusyRing.Visibility = Visibility.Visible;
        BusyRing.IsActive = true;

        try
        {
            if (_registering)
            {
                await AppState.Current.Auth.RegisterAsync(
                    ServerUrlBox.Text, UsernameBox.Text.Trim(), EmailBox.Text.Trim(), PasswordBox.Password);
            }

            // Also runs after a successful registration, so a newly created account is signed in
            // straight away.
            await AppState.Current.LoginAsync(ServerUrlBox.Text, EmailBox.Text, PasswordBox.Password);
            Frame.Navigate(typeof(MainPage));
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            // Runs on success and on failure, so the button and spinner never stay stuck.
            BusyRing.IsActive = false;
            BusyRing.Visibility = Visibility.Collapsed;
            SignInButton.IsEnabled = true;
            _busy = false;
        }
    }
}
