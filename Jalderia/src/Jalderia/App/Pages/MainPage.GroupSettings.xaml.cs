/*
 * Builds the main page's dialogs for creating channels, renaming categories and editing workspace
 * groups, plus a helper that turns raw pixel bytes into an image source. Each prompt reads the
 * current server from AppState.Current and returns quietly when none is selected. The channel and
 * category prompts then wait for a confirmed, non-empty name, call the state method, reload the
 * server structure, and on failure log the exception and show a short message in the channel topic
 * text. The group editor keeps its state in page fields that its event handlers read later, so it
 * resets them on every opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jalderia.Core;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
namespace Jalderia.App.Pages;

public sealed partial class MainPage
{
    async Task PromptCreateChannelAsync(string type, string? categoryId)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server) return;
        // Any type other than "voice" gets the text-channel placeholder and title.
        var name = new TextBox { PlaceholderText = type == "voice" ? "voice-name" : "channel-name" };
        AutomationProperties.SetName(name, "Channel name");
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = type == "voice" ? "Create voice channel" : "Create text channel",
            Content = name,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        // Cancel or dismissing the dialog ends the prompt without a request.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var channelName = name.Text.Trim();
        // A name made only of whitespace trims to empty and is dropped silently.
        if (channelName.Length == 0) return;
        try
        {
            var created = await state.CreateChannelAsync(server.Id, channelName, type, categoryId);
            await ReloadServerStructureAsync();
            // The lookup runs after the reload so the new channel can be found by its returned Id;
            // if it is absent, nothing is selected.
            var channel = state.Channels.FirstOrDefault(c => c.Id == created.Id);
            if (channel is not null) await SelectChannelAsync(channel);
        }
        catch (Exception ex)
        {
            AppLog.Write($"create channel failed: {ex}");
            ChannelTopicText.Text = "Create channel failed";
        }
    }

    async Task PromptRenameCategoryAsync(string categoryId)
    {
        var state = AppState.Current;
        if (state.CurrentServerSummary is not { } server) return;
        // If the category is not found, the box starts empty, but the rename is still sent for
        // categoryId.
        var category = state.CurrentServer?.Categories.FirstOrDefault(c => c.Id == categoryId);
        var name = new TextBox { Text = category?.Name ?? "" };
        AutomationProperties.SetName(name, "Category name");
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Rename category",
            Content = name,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var categoryName = name.Text.Trim();
        if (categoryName.Length == 0) return;
        try
        {
            await state.RenameCategoryAsync(server.Id, categoryId, categoryName);
            await ReloadServerStructureAsync();
        }
        catch (Exception ex)
        {
            AppLog.Write($"rename category failed: {ex}");
            ChannelTopicText.Text = "Rename category failed";
        }
    }

    async Task ShowGroupSettingsAsync()
    {
        // These fields outlive this method; the selection, colour and member handlers depend on
        // them, so each one is reset here instead of keeping values from an earlier session.
        groupEditorState = AppState.Current;
        if (groupEditorState.CurrentServerSummary is not { } server) return;
        groupEditorServerId = server.Id;
        groupEditorGroups = await groupEditorState.GetGroupsAsync(groupEditorServerId);
        groupList = new ListBox { Height = 300 };
        groupDetails = new StackPanel { Spacing = 8 };
        selectedGroup = null;
        groupMemberIds = new List<string>();
        // The first palette colour is the default, which is why its swatch is drawn with the
        // thicker border below.
        newGroupColor = GroupColors[0];
        confirmGroupDelete = false;

        var left = new StackPanel { Spacing = 6, Width = 190 };
        left.Children.Add(new TextBlock { Text = "Groups", FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Theme.TextPrimary) });
        left.Children.Add(groupList);
        newGroupName = new TextBox { PlaceholderText = "New group name" };
        left.Children.Add(newGroupName);

        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        groupSwatchButtons = new List<Button>();
        foreach (var colour in GroupColors)
        {
            // The selected colour's swatch gets a 2-pixel border and the others 1, marking the
            // current choice.
            var button = new Button
            {
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Background = new SolidColorBrush(ParseHex(colour)),
                BorderThickness = new Thickness(colour == newGroupColor ? 2 : 1),
                BorderBrush = new SolidColorBrush(Theme.TextPrimary),
                CornerRadius = new CornerRadius(9)
            };
            // Each handler captures its own colour and button, because a foreach variable is fresh
            // on each pass.
            button.Click += delegate { SelectGroupColour(colour, button); };
            groupSwatchButtons.Add(button);
            swatches.Children.Add(button);
        }
        left.Children.Add(swatches);

        var create = new Button { Content = "Create group", Padding = new Thickness(10, 4, 10, 4) };
        create.Click += CreateGroupClick;
        left.Children.Add(create);
        // The handler is attached before SelectedIndex is set below, so choosing index 0 raises it
        // and fills the details pane for the first group.
        groupList.SelectionChanged += GroupListSelectionChanged;

        var grid = new Grid { Width = 560, Height = 420, ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(left);
        var scroller = new ScrollViewer { Content = groupDetails, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroller, 1);
        grid.Children.Add(scroller);

        await RefreshGroupListAsync(null);
        // With no groups, nothing is selected, so the new-group form is shown instead.
        if (groupEditorGroups.Count > 0)
            groupList.SelectedIndex = 0;
        else
            ShowNewGroupDetails();

        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Workspace Settings — Groups",
            Content = grid,
            CloseButtonText = "Close",
            XamlRoot = XamlRoot
        };
        // These resources widen the dialog's default width limits so the 560-wide grid fits.
        dialog.Resources["ContentDialogMaxWidth"] = 720d;
        dialog.Resources["ContentDialogMinWidth"] = 620d;
        await dialog.ShowAsync();
    }

    static async Task<ImageSource?> ImageSourceFromPixelsAsync(byte[]? bytes, int width, int height)
    {
        // Each Bgra8 pixel takes 4 bytes, so a 2×3 image needs at least 24 bytes; shorter buffers
        // or non-positive sizes give null.
        if (bytes is null || width <= 0 || height <= 0 || bytes.Length < width * height * 4) return null;
        // SoftwareBitmapSource accepts only Bgra8 with premultiplied alpha. The using disposes the
        // bitmap once SetBitmapAsync has finished.
        using var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
        bitmap.CopyFromBuffer(CryptographicBuffer.CreateFromByteArray(bytes));
        var source = new SoftwareBitmapSource();
        await source.SetBitmapAsync(bitmap);
        return source;
    }
}
