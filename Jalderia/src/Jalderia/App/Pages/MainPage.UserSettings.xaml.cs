/*
 * Handles three main-page actions: installing a pending app update, the user settings dialog, and
 * files dropped onto the window. CheckForUpdate confirms with the user, then drives the update
 * button's label from install progress and restores it when the install fails. OpenUserSettings
 * builds its dialog controls in code. On Save it writes device, codec, framerate and theme choices
 * to AppSettings, persists them and redraws the page, and only then sends display name and status
 * to the server. Failures in the install, avatar upload, profile update and drop upload are logged
 * through AppLog rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Jalderia.Core;

using Jalderia.App.Services;
using Windows.Storage.Pickers;

namespace Jalderia.App.Pages;

public sealed partial class MainPage : Page
{
    private async void CheckForUpdate()
    {
        if (!UpdateService.HasPendingUpdate)
        {
            return;
        }

        // Null falls back to a phrase so the dialog text reads "Jalderia A new version is
        // available"; the later "Update {version}" label uses the same value.
        var version = UpdateService.PendingVersion ?? "A new version";
        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "Update available",
            Content = $"Jalderia {version} is available. Update now? The app will restart.",
            PrimaryButtonText = "Update",
            CloseButtonText = "Later",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };

        // Choosing Later or dismissing the dialog returns with the update button untouched.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // The button stays disabled during the install so it cannot start a second install. It is
        // re-enabled only on the failure paths, because a successful install restarts the app.
        UpdateButton.IsEnabled = false;
        UpdateButtonText.Text = "Updating…";

        try
        {
            // Progress<int> posts callbacks to the context it was created on, so the label is
            // updated on the UI thread. A report of 42 shows "Updating… 42%".
            var success = await UpdateService.InstallPendingAsync(new Progress<int>(progress =>
                UpdateButtonText.Text = $"Updating… {progress}%"));
            if (!success)
            {
                UpdateButton.IsEnabled = true;
                // PendingVersion was already replaced by a phrase when null, so the plain "Update"
                // label appears only when the version is empty or whitespace.
                UpdateButtonText.Text = string.IsNullOrWhiteSpace(version) ? "Update" : $"Update {version}";
            }
        }
        catch (Exception ex)
        {
            // A thrown install is logged, the button is restored as for a false result, and the
            // exception message is then shown in its own dialog.
            AppLog.Write($"update failed: {ex}");
            UpdateButton.IsEnabled = true;
            UpdateButtonText.Text = string.IsNullOrWhiteSpace(version) ? "Update" : $"Update {version}";
            var failDialog = new ContentDialog
            {
                RequestedTheme = Theme.Element,
                Title = "Update failed",
                Content = ex.Message,
                CloseButtonText = "Close",
                XamlRoot = XamlRoot
            };
            await failDialog.ShowAsync();
        }
    }
    private async void OpenUserSettings()
    {
        var session = AppState.Current.Auth.Session;
        // With no signed-in session there is nothing to edit, so no dialog opens.
        if (session is null)
        {
            return;
        }

        var nameBox = new TextBox { Header = "Display name", Text = session.DisplayName ?? session.Username };

        var statusBox = new ComboBox { Header = "Status" };
        string[] statusLabels = { "Online", "Away", "Busy / Do Not Disturb", "Invisible" };
        foreach (var label in statusLabels)
        {
            statusBox.Items.Add(label);
        }

        // Maps the stored status string to an item index in statusLabels order, so an unknown or
        // null status shows as Online. The switch near the end maps the index back, and both must
        // follow the label order.
        statusBox.SelectedIndex = session.ManualStatus switch
        {
            "away" => 1,
            "busy" => 2,
            "hidden" => 3,
            _ => 0
        };

        Button? avatarButton = null;
        avatarButton = new Button { Content = "Upload avatar…", Margin = new Thickness(0, 8, 0, 0) };
        // The upload runs as soon as a file is picked, so it takes effect even if the dialog is
        // later cancelled.
        avatarButton.Click += async (_, _) =>
        {
            try
            {
                if (!AppState.Current.IsAuthenticated)
                {
                    return;
                }
                var picker = new FileOpenPicker();
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
                picker.FileTypeFilter.Add(".gif");
                picker.FileTypeFilter.Add(".webp");
                // A desktop app must associate the picker with its window handle before showing
                // it.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, MainWindow.Handle);
                var file = await picker.PickSingleFileAsync();
                if (file is null)
                {
                    return;
                }
                // The button is disabled only once a file is chosen. The finally block re-enables
                // it after success, failure or an early return.
                avatarButton!.IsEnabled = false;
                using (var stream = await file.OpenStreamForReadAsync())
                    await AppState.Current.UploadAvatarAsync(stream, file.Name, file.ContentType);
                UpdateUserBar();
                RebuildSidebar();
            }
            catch (Exception ex)
            {
                AppLog.Write($"avatar upload failed: {ex}");
            }
            finally { avatarButton!.IsEnabled = true; }
        };

        var themeBox = new ComboBox { Header = "Theme" };
        themeBox.Items.Add("Dark");
        themeBox.Items.Add("Light");
        themeBox.SelectedIndex = Theme.IsDark ? 0 : 1;

        // If camera enumeration throws, the list stays empty and the Camera box gets no devices.
        var videoInputs = new List<(string Id, string Name)>();
        try
        {
            var cams = await Windows.Devices.Enumeration.DeviceInformation
                .FindAllAsync(Windows.Devices.Enumeration.DeviceClass.VideoCapture);
            foreach (var cam in cams)
            {
                videoInputs.Add((cam.Id, cam.Name));
            }
        }
        catch
        {
        }

        var inputBox = new ComboBox { Header = "Microphone" };
        // Each device box is filled with the saved ID for that device. Save reads the Tag of the
        // selected ComboBoxItem as the device ID.
        FillDeviceBox(inputBox, Jalderia.Media.AudioDevices.ListInputs(), AppSettings.AudioInputId);

        var outputBox = new ComboBox { Header = "Speaker" };
        FillDeviceBox(outputBox, Jalderia.Media.AudioDevices.ListOutputs(), AppSettings.AudioOutputId);

        var videoBox = new ComboBox { Header = "Camera" };
        FillDeviceBox(videoBox, videoInputs, AppSettings.VideoInputId);

        var codecBox = new ComboBox { Header = "Video codec (camera + screen share)" };
        string[] codecLabels = { "VP8", "H264", "VP9", "AV1" };
        foreach (var codec in codecLabels)
        {
            codecBox.Items.Add(codec);
        }

        // The stored codec is compared case-insensitively, so "h264" selects the "H264" item. Any
        // unrecognised value falls back to VP8.
        codecBox.SelectedItem = AppSettings.VideoCodec.ToUpperInvariant() switch
        {
            "H264" => "H264",
            "VP9" => "VP9",
            "AV1" => "AV1",
            _ => "VP8"
        };

        var fpsBox = new ComboBox { Header = "Framerate (camera + screen share)" };
        fpsBox.Items.Add("30 FPS");
        fpsBox.Items.Add("60 FPS");
        // Only a stored value of exactly 60 selects 60 FPS. Any other value shows 30.
        fpsBox.SelectedIndex = AppSettings.VideoFps == 60 ? 1 : 0;

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(themeBox);
        panel.Children.Add(nameBox);
        panel.Children.Add(statusBox);
        panel.Children.Add(new TextBlock { Text = "Streaming", FontWeight = FontWeights.Bold, FontSize = 13, Margin = new Thickness(0, 8, 0, 0), Foreground = new SolidColorBrush(Theme.TextPrimary) });
        panel.Children.Add(inputBox);
        panel.Children.Add(outputBox);
        panel.Children.Add(videoBox);
        panel.Children.Add(codecBox);
        panel.Children.Add(fpsBox);
        panel.Children.Add(new TextBlock { Text = "H264 uses GPU encoding (best for games). VP8 is the safe default; VP9/AV1 need newer hardware. Changes apply the next time you join voice or start camera/share.", FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Theme.TextMuted) });
        panel.Children.Add(avatarButton);

        var dialog = new ContentDialog
        {
            RequestedTheme = Theme.Element,
            Title = "User settings",
            Content = new ScrollViewer { Content = panel, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            XamlRoot = XamlRoot
        };
        // Cancel discards every choice in the dialog except an avatar that was already uploaded.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }

        // With no selection, the device ID is saved as an empty string.
        AppSettings.AudioInputId = (inputBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        AppSettings.AudioOutputId = (outputBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        AppSettings.VideoInputId = (videoBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Codecs are stored lowercase, so "AV1" is saved as "av1" and uppercased again when the
        // dialog next opens.
        AppSettings.VideoCodec = (codecBox.SelectedItem as string ?? "VP8").ToLowerInvariant();
        AppSettings.VideoFps = fpsBox.SelectedIndex == 1 ? 60 : 30;
        // Index 0 is Dark, so this passes true for a dark theme.
        Theme.Set(themeBox.SelectedIndex == 0);
        AppSettings.Save();
        if (Frame is not null)
        {
            Theme.Apply(Frame);
        }
        // The page is redrawn with the local settings before the network call, so these changes
        // show even if the profile update fails.
        RebuildServers();
        RebuildSidebar();
        UpdateUserBar();
        RefreshViews();

        var status = statusBox.SelectedIndex switch
        {
            1 => "away",
            2 => "busy",
            3 => "hidden",
            _ => "online"
        };
        try
        {
            // The name is sent trimmed, and the user bar and sidebar are redrawn again to show the
            // server-side result.
            await AppState.Current.UpdateProfileAsync(displayName: nameBox.Text.Trim(), status: status);
            UpdateUserBar();
            RebuildSidebar();
        }
        catch (Exception ex)
        {
            AppLog.Write($"profile update failed: {ex}");
        }
    }

    private async void OnWmDropFiles(IReadOnlyList<string> paths)
    {
        try
        {
            // Only the first dropped path is uploaded and the rest are ignored. An empty list
            // yields null and nothing happens.
            var first = paths.FirstOrDefault();
            if (first is null)
            {
                return;
            }
            // A path that cannot be opened as a file throws and is logged by the catch below.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(first);
            await UploadAttachmentAsync(file);
        }
        catch (Exception ex)
        {
            AppLog.Write($"WM_DROPFILES upload failed: {ex}");
        }
    }
}
