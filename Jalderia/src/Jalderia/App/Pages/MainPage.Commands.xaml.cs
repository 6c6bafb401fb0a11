/*
 * Runs the main page's commands: attaching a file, creating a workspace, deleting categories and
 * channels, editing a message, setting up the voice web view and picking a screen capture source.
 * Most commands first show a picker or ContentDialog and return early on cancel, then call into
 * AppState.Current. After a deletion the server structure is reloaded before any new selection is
 * made. Failures are logged through AppLog or ShowAttachFailed, and delete failures also appear in
 * ChannelTopicText.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jalderia.Core;
using Windows.Foundation;
using Windows.System;
using WinRT;
using WinRT.Interop;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    private async void OnAttach(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // The picker is bound to the main window handle first; a desktop WinUI app cannot show
            // an unbound picker.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);
            picker.FileTypeFilter.Add("*");
            var file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled, so nothing is uploaded.
            if (file == null) return;
            await UploadAttachmentAsync(file);
        }
        catch (Exception ex)
        {
            // The handler is async void, so an exception not caught here would never reach a
            // caller.
            ShowAttachFailed(ex);
        }
    }

    private async Task OnNewServer(object sender, RoutedEventArgs e)
    {
        var box = new TextBox { PlaceholderText = "Workspace name" };
        var dialog = new ContentDialog
        {
            Title = "Create a workspace",
            Content = box,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot,
        };
        // Cancelling, or entering only whitespace, creates nothing; otherwise the name is trimmed
        // before it is sent.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary || string.IsNullOrWhiteSpace(box.Text))
        {
            return;
        }
        try
        {
            var server = await AppState.Current.CreateServerAsync(box.Text.Trim());
            // The server is looked up by Id in Servers, so the entry held in the state's list is
            // selected; if none matches, the selection stays as it was.
            var first = AppState.Current.Servers.FirstOrDefault(s => s.Id == server.Id);
            if (first != null) await SelectServerAsync(first);
        }
        catch (Exception ex)
        {
            AppLog.Write($"create server failed: {ex}");
        }
    }

    private async Task DeleteCategoryAsync(string categoryId)
    {
        var state = AppState.Current;
        // Without a current server summary there is no server Id to delete against, so the method
        // returns silently.
        if (state.CurrentServerSummary is not { } serverSummary) return;

        // Channels in the category fall back to the uncategorized section.
        var name = state.CurrentServer?.Categories.FirstOrDefault(c => c.Id == categoryId)?.Name
                   ?? "this category";
        // Close is the default button, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Delete category",
            Content = $"Delete “{name}”? Channels in it will move to the uncategorized section.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        try
        {
            await state.DeleteCategoryAsync(serverSummary.Id, categoryId);
            // Reloading after the delete lets the channel list show the channels that moved to the
            // uncategorized section.
            await ReloadServerStructureAsync();
        }
        catch (Exception ex)
        {
            AppLog.Write($"delete category failed: {ex}");
            ChannelTopicText.Text = "Delete category failed";
        }
    }

    private async Task DeleteChannelAsync(Channel channel)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } serverSummary) return;

        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Delete channel",
            Content = $"Delete #{channel.Name}? This cannot be undone.",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        try
        {
            // This is captured before the delete and the reload, because both change the state it
            // is compared against.
            var deletingSelected = state.CurrentChannel?.Id == channel.Id;
            await state.DeleteChannelAsync(serverSummary.Id, channel.Id);
            await ReloadServerStructureAsync();
            // If the deleted channel was the selected one,
            // land somewhere that exists.
            if (deletingSelected)
            {
                // If no channels remain, nothing new is selected.
                if (state.Channels.FirstOrDefault() is { } next)
                    await SelectChannelAsync(next);
            }
        }
        catch (Exception ex)
        {
            AppLog.Write($"delete channel failed: {ex}");
            ChannelTopicText.Text = "Delete channel failed";
        }
    }

    private async Task EditMessageAsync(MessageVm message)
    {
        // The box starts with the current body, and AcceptsReturn allows multi-line edits.
        var box = new TextBox { Text = message.Body, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Edit message",
            Content = box,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        // Save is the default here, unlike the delete dialogs; Cancel leaves the message
        // unchanged.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The text is passed untrimmed, and any exception propagates to the caller because there
        // is no catch.
        await AppState.Current.EditMessageAsync(message, box.Text);
    }

    private async Task EnsureVoiceWebReadyAsync()
    {
        // The flag is set only at the end, so if an earlier setup step throws, the next call runs
        // setup again.
        if (_voiceWebInited) return;
        await VoiceWeb.EnsureCoreWebView2Async();
        var core = VoiceWeb.CoreWebView2;
        var dir = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "voice");
        // Pages under Assets/voice are served from the virtual host jalderia.voice, so the voice
        // page loads by that host name rather than a file path.
        core.SetVirtualHostNameToFolderMapping("jalderia.voice", dir,
            CoreWebView2HostResourceAccessKind.Allow);
        // Every permission request from the hosted page is granted without prompting the user.
        core.PermissionRequested += (_, args) =>
            args.State = CoreWebView2PermissionState.Allow;
        // Messages posted by the voice page go to VoiceWeb_WebMessageReceived.
        core.WebMessageReceived += VoiceWeb_WebMessageReceived;
        _voiceWebInited = true;
    }

    /// <summary>
    /// Returns the chosen capture item with its display name and a third value that is always 0.
    /// </summary>
    private static async Task<(Windows.Graphics.Capture.GraphicsCaptureItem?, string, int)> PickViaSystemDeviceAsync()
    {
        var picker = new Windows.Graphics.Capture.GraphicsCapturePicker();
        InitializeWithWindow.Initialize(picker, MainWindow.Handle);
        var result = await picker.PickSingleItemAsync();

        // On cancel the item is null, so this returns (null, "screen", 0).
        return (result, result?.DisplayName ?? "screen", 0);
    }
}
