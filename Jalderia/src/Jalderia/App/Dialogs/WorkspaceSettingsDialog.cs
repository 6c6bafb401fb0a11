using Jalderia.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jalderia.App.Dialogs;

/// <summary>
/// A workspace's settings: its name, then what the page adds to <see cref="Body"/>. Saving the
/// name closes the dialog with the Secondary result.
/// </summary>
public sealed class WorkspaceSettingsDialog : ContentDialog
{
    public StackPanel Body { get; } = new() { Spacing = 10, Width = 480 };

    public WorkspaceSettingsDialog(Server server)
    {
        var name = new TextBox { Header = "Workspace name", Text = server.Name };
        var error = new TextBlock { Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
        Body.Children.Add(name);
        Body.Children.Add(error);
        RequestedTheme = Theme.Element;
        Title = "Workspace settings";
        Content = new ScrollViewer { Content = Body, MaxHeight = 560 };
        SecondaryButtonText = "Save name";
        CloseButtonText = "Close";
        SecondaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                await AppState.Current.Api.PatchAsync($"/api/v1/servers/{server.Id}", new { name = name.Text.Trim() });
            }
            catch (ApiException ex)
            {
                // A refused rename keeps the dialog open with the server's reason.
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally { deferral.Complete(); }
        };
    }
}
