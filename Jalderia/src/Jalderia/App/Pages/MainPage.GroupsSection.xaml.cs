/*
 * Turns raw BGRA pixel buffers into images for the local preview and for remote video, uploads a
 * picked avatar, copies invite codes to the clipboard, and builds the settings panel for a
 * server's groups. The groups panel keeps its state in locals captured by closures: the loaded
 * groups, the selected group, its member ids, a pending delete confirmation and the colour chosen
 * for a new group. Reload fetches groups and rebuilds the list, and SelectAsync loads the members
 * of the chosen group. Render rebuilds the details panel from that state. Each edit awaits an
 * AppState call, refetches what changed, then renders again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalderia.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Pickers;
using System.Threading.Tasks;
using Velopack;
using System.IO;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    // --- local video preview integration ---

    private async Task AttachLocalPreviewSourceAsync(int width, int height, byte[] bgra)
    {
        // Reads the field into a local once, so the null check and the later SetBitmapAsync call
        // both use the same source.
        var src = _localPreviewSource;
        if (src == null) return;
        try
        {
            // The buffer is read as 4 bytes per pixel, so a 640x480 frame needs 1,228,800 bytes;
            // any exception from building or showing the bitmap is swallowed and the frame is
            // skipped.
            using var bitmap = new Windows.Graphics.Imaging.SoftwareBitmap(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, width, height, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            bitmap.CopyFromBuffer(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(bgra));
            // The bitmap is declared with using, so it is disposed when the method returns, after
            // SetBitmapAsync has finished.
            await src.SetBitmapAsync(bitmap);
        }
        catch
        {
        }
    }

    // --- remote video frames ---

    private static async Task RenderVideoFrameAsync(VideoPumpEntry entry, SoftwareBitmapSource source, int width, int height, byte[] pixels)
    {
        try
        {
            // Remote frames use BitmapAlphaMode.Ignore, so the fourth byte of each pixel is not
            // treated as transparency, unlike the premultiplied local preview.
            using var bitmap = new Windows.Graphics.Imaging.SoftwareBitmap(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, width, height, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore);
            bitmap.CopyFromBuffer(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(pixels));
            // With a null source the bitmap is still built but never shown; the finally block
            // still runs.
            if (source != null)
                await source.SetBitmapAsync(bitmap);
        }
        catch
        {
        }
        finally
        {
            // Runs after success, failure or a null source alike, so the entry's Rendering flag is
            // cleared after every attempt.
            entry.Rendering = false;
        }
    }

    /// <summary>
    /// Click handler; it reports the outcome by changing the avatar button's text rather than by
    /// showing a dialog.
    /// </summary>
    private async void PickAvatar(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // A FileOpenPicker in a desktop WinUI app must be tied to a window handle before it can be
        // shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp" })
        {
            picker.FileTypeFilter.Add(ext);
        }

        var file = await picker.PickSingleFileAsync();
        // A null result means the user cancelled the picker.
        if (file == null)
            return;

        try
        {
            // The stream stays open until UploadAvatarAsync completes and is disposed when the try
            // block ends.
            using var stream = await file.OpenStreamForReadAsync();
            await AppState.Current.UploadAvatarAsync(stream, file.Name, file.ContentType);
            avatarButton.Content = "Avatar updated ✓";
            // Refreshes the user bar so that it shows the new avatar.
            UpdateUserBar();
        }
        catch (Exception ex)
        {
            avatarButton.Content = "Avatar upload failed";
            // Logs the whole exception, including its stack trace, while the button shows only a
            // short message.
            AppLog.Write($"avatar upload failed: {ex}");
        }
    }
    // --- invites ---

    private static void CopyInviteCode(InviteDto invite)
    {
        // Puts only the invite's Code string on the clipboard as plain text.
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(invite.Code);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
    }
    // --- groups section ---

    private Border GroupsSection(string serverId)
    {
        const double fontSize = 12d;
        // Replaced with a new list on every Reload; the closures below read it through this
        // captured variable.
        var list = new List<Group>();
        var details = new StackPanel { Spacing = 8d };
        var groupList = new ListBox { Height = 120d };
        Group? selected = null;
        var memberIds = new List<string>();
        // Arms the two-click delete; the first click sets it and the second performs the delete.
        var confirmDelete = false;
        // The default colour for new groups is the sixth entry, so GroupColors must have at least
        // six entries.
        string newColor = GroupColors[5];
        // Holds only the swatches in the create row, so their borders can be updated in place when
        // the colour changes.
        var swatchButtons = new List<Button>();

        // The ListBoxItems are new objects on each reload, so a group is selected again by
        // matching Id. Setting SelectedItem raises SelectionChanged, which then runs SelectAsync
        // for that group.
        async Task Reload(string? selectId = null)
        {
            list = await AppState.Current.GetGroupsAsync(serverId);
            groupList.Items.Clear();
            foreach (var g in list)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
                row.Children.Add(ColorDot(g.Color, 10d));
                row.Children.Add(new TextBlock { Text = g.Name, FontSize = 13d });
                groupList.Items.Add(new ListBoxItem { Content = row, Tag = g });
            }

            // With no selectId, or an id that is no longer in the list, nothing is selected.
            var target = selectId == null ? null : list.FirstOrDefault(gg => gg.Id == selectId);
            if (target != null)
            {
                groupList.SelectedItem = groupList.Items.OfType<ListBoxItem>().FirstOrDefault(i =>
                    (i.Tag as Group)?.Id == target.Id);
            }
        }

        // Rebuilds the details panel from scratch on each call, so every control and handler
        // inside is recreated from the current selected and memberIds.
        void Render()
        {
            details.Children.Clear();
            if (selected == null)
            {
                details.Children.Add(new TextBlock
                {
                    Text = "Select a group, or create one.", FontSize = fontSize, Foreground = new SolidColorBrush(TextDim),
                });
                return;
            }

            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
            nameRow.Children.Add(ColorDot(selected.Color, 12d));
            nameRow.Children.Add(new TextBlock
            {
                Text = selected.Name, FontSize = 15d, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Theme.TextPrimary),
            });
            details.Children.Add(nameRow);

            details.Children.Add(new TextBlock
            {
                Text = "Colour", FontSize = 11d, Foreground = new SolidColorBrush(TextDim),
            });
            var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            // The swatch that matches the group's colour, ignoring case, gets a 2-pixel border;
            // the others get 1.
            foreach (var hex in GroupColors)
            {
                var swatch = new Button
                {
                    Width = 22d, Height = 22d, Padding = new Thickness(0d),
                    Background = new SolidColorBrush(ParseHex(hex)),
                    BorderThickness = new Thickness(string.Equals(selected.Color, hex, StringComparison.OrdinalIgnoreCase) ? 2d : 1d),
                    BorderBrush = new SolidColorBrush(Theme.TextPrimary),
                    CornerRadius = new CornerRadius(11d),
                };
                var c = hex;
                swatch.Click += async (_, _) =>
                {
                    // Passes null for the name and the clicked colour. The returned group becomes
                    // the selection, the list is reloaded with that group selected, and the panel
                    // is rendered again.
                    var g = await AppState.Current.UpdateGroupAsync(serverId, selected.Id, null, c);
                    selected = g;
                    await Reload(g.Id);
                    Render();
                };
                swatches.Children.Add(swatch);
            }
            details.Children.Add(swatches);

            details.Children.Add(new TextBlock
            {
                Text = $"Members ({memberIds.Count})", FontSize = 11d,
                Foreground = new SolidColorBrush(TextDim), Margin = new Thickness(0d, 6d, 0d, 0d),
            });
            var memberList = new ListBox { Height = 140d };
            // Each member row shows the display name and a ✕ button. The button removes that id,
            // refetches the member ids and renders again.
            foreach (var id in memberIds)
            {
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = new TextBlock
                {
                    Text = DisplayNameFor(id), FontSize = 12d, VerticalAlignment = VerticalAlignment.Center,
                };
                row.Children.Add(name);
                var kick = new Button
                {
                    Content = "✕", FontSize = 10d, Padding = new Thickness(6d, 2d, 6d, 2d),
                };
                Grid.SetColumn(kick, 1);
                kick.Click += async (_, _) =>
                {
                    await AppState.Current.RemoveGroupMemberAsync(serverId, selected.Id, id);
                    memberIds = await AppState.Current.GetGroupMembersAsync(serverId, selected.Id);
                    Render();
                };
                row.Children.Add(kick);
                memberList.Items.Add(row);
            }
            details.Children.Add(memberList);

            // Offers only members of the current server who are not already in the group; with no
            // current server the picker is empty.
            var candidates = (AppState.Current.CurrentServer?.Members ?? new List<Member>())
                .Where(m => !memberIds.Contains(m.UserId))
                .ToList();
            var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
            var picker = new ComboBox { Width = 230d, PlaceholderText = "Add member" };
            foreach (var m in candidates)
            {
                // Falls back to Username when DisplayName is empty or whitespace.
                picker.Items.Add(new ComboBoxItem { Content = string.IsNullOrWhiteSpace(m.DisplayName) ? m.Username : m.DisplayName, Tag = m.UserId });
            }

            var addBtn = new Button { Content = "Add" };
            addBtn.Click += async (_, _) =>
            {
                // Does nothing unless a picker item with a string user id is selected.
                if (picker.SelectedItem is not ComboBoxItem { Tag: string userId }) return;
                await AppState.Current.AddGroupMemberAsync(serverId, selected.Id, userId);
                memberIds = await AppState.Current.GetGroupMembersAsync(serverId, selected.Id);
                Render();
            };
            addRow.Children.Add(picker);
            addRow.Children.Add(addBtn);
            details.Children.Add(addRow);

            var delete = new Button
            {
                Content = "Delete group", FontSize = 11d,
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x28, 0xE0, 0x1D, 0x5A)),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE0, 0x1D, 0x5A)),
                Margin = new Thickness(0d, 8d, 0d, 0d),
            };
            delete.Click += async (_, _) =>
            {
                // The first click only changes the label and returns; a second click on the same
                // button deletes the group.
                if (!confirmDelete)
                {
                    confirmDelete = true;
                    delete.Content = "Click again to confirm";
                    return;
                }
                await AppState.Current.DeleteGroupAsync(serverId, selected.Id);
                // Clears the selection and reloads the list without a target, so the panel goes
                // back to the "Select a group" prompt.
                selected = null;
                confirmDelete = false;
                await Reload();
                Render();
            };
            details.Children.Add(delete);
        }

        // Choosing a group cancels any armed delete and loads its members. A null group gives an
        // empty member list, and Render then shows the prompt.
        async Task SelectAsync(Group? group)
        {
            selected = group;
            confirmDelete = false;
            memberIds = group == null ? new List<string>() : await AppState.Current.GetGroupMembersAsync(serverId, group.Id);
            Render();
        }

        // Reacts only when the selected item is a group row; a cleared selection is ignored and
        // the details keep showing the previous group.
        groupList.SelectionChanged += async (_, _) =>
        {
            if (groupList.SelectedItem is ListBoxItem { Tag: Group g })
            {
                await SelectAsync(g);
            }
        };

        // create-group row
        var createRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
        var newName = new TextBox { PlaceholderText = "New group", Width = 170d };
        var colorButton = new Button { Content = "Colour" };
        var colorFlyout = new Flyout();
        var colorPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
        // This second set of swatches only changes newColor and the borders; nothing is sent to
        // the server until Create is clicked.
        foreach (var hex in GroupColors)
        {
            var swatch = new Button
            {
                Width = 22d, Height = 22d, Padding = new Thickness(0d),
                Background = new SolidColorBrush(ParseHex(hex)),
                BorderThickness = new Thickness(string.Equals(newColor, hex, StringComparison.OrdinalIgnoreCase) ? 2d : 1d),
                BorderBrush = new SolidColorBrush(Theme.TextPrimary),
                CornerRadius = new CornerRadius(11d),
                Tag = hex,
            };
            var c = hex;
            swatch.Click += (_, _) =>
            {
                newColor = c;
                foreach (var ss in swatchButtons)
                {
                    // Finds the active swatch through the hex code stored in each button's Tag.
                    ss.BorderThickness = new Thickness(string.Equals(ss.Tag as string, c, StringComparison.OrdinalIgnoreCase) ? 2d : 1d);
                }
            };
            swatchButtons.Add(swatch);
            colorPanel.Children.Add(swatch);
        }
        colorFlyout.Content = colorPanel;
        colorButton.Flyout = colorFlyout;

        var createBtn = new Button { Content = "Create" };
        createBtn.Click += async (_, _) =>
        {
            // Blank names are ignored, and the name is trimmed before it is sent.
            if (string.IsNullOrWhiteSpace(newName.Text)) return;
            var created = await AppState.Current.CreateGroupAsync(serverId, newName.Text.Trim(), newColor);
            newName.Text = "";
            // Reloads with the new group's id so that it is selected in the list, then loads its
            // members and renders its details.
            await Reload(created.Id);
            await SelectAsync(created);
        };
        createRow.Children.Add(newName);
        createRow.Children.Add(colorButton);
        createRow.Children.Add(createBtn);

        // The first load is started without awaiting it, so Render runs at once and shows the
        // prompt while the groups are fetched.
        _ = Reload();
        Render();

        var body = new StackPanel { Spacing = 8d };
        // The callback gets a container and sets its Content to the stack holding the list, the
        // details and the create row; the row starts collapsed.
        body.Children.Add(SettingRow("Groups", "G", c =>
        {
            var stack = new StackPanel { Spacing = 8d };
            stack.Children.Add(new TextBlock
            {
                Text = "Organise members into groups. Each group gets a folder in the sidebar; members can belong to several, and users with no group show in an ungrouped category.",
                FontSize = fontSize, Foreground = new SolidColorBrush(TextDim),
                TextWrapping = TextWrapping.Wrap, MaxWidth = 460d,
            });
            stack.Children.Add(groupList);
            stack.Children.Add(details);
            stack.Children.Add(createRow);
            c.Content = stack;
        }, expanded: false));
        // Returns the groups row wrapped in a section headed "MORE".
        return Section("MORE", body);
    }
}
