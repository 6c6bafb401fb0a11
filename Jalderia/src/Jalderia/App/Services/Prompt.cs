using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jalderia.App.Services;

/// <summary>Small modal questions, shown over the element that asks.</summary>
public static class Prompt
{
    /// <summary>One line of text; null when cancelled.</summary>
    public static async Task<string?> AskAsync(FrameworkElement owner, string title, string? placeholder = null)
    {
        var box = new TextBox { PlaceholderText = placeholder ?? "" };
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element, Title = title, Content = box,
            PrimaryButtonText = "OK", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Primary,
            XamlRoot = owner.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>true when confirmed, null when dismissed.</summary>
    public static async Task<bool?> ConfirmAsync(FrameworkElement owner, string title, string message, bool danger = false)
    {
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element, Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = danger ? "Delete" : "OK", CloseButtonText = "Cancel",
            DefaultButton = danger ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = owner.XamlRoot,
        };
        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => true,
            ContentDialogResult.Secondary => false,
            _ => null,
        };
    }
}
