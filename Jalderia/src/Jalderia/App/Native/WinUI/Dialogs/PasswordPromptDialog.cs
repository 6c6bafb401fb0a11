using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Jalderia.App.Native.WinUI.Dialogs;

/// <summary>
/// A confirmation with a subtitle, an explanation and one optional switch. With the "expiry"
/// variant, the switch offers how long the thing being created stays valid.
/// </summary>
public sealed class PasswordPromptDialog : ContentDialog
{
    private static readonly (string Label, TimeSpan Span)[] Expiries =
        [("1 hour", TimeSpan.FromHours(1)), ("1 day", TimeSpan.FromDays(1)), ("7 days", TimeSpan.FromDays(7)), ("30 days", TimeSpan.FromDays(30))];

    private readonly TextBlock _subtitle = new() { FontSize = 12, Opacity = 0.7 };
    private readonly TextBlock _description = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ToggleSwitch _option = new();
    private readonly TextBlock _hint = new() { FontSize = 11, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _expiry = new() { Visibility = Visibility.Collapsed };
    private string _variant = "";

    public PasswordPromptDialog()
    {
        foreach (var (label, _) in Expiries) _expiry.Items.Add(label);
        _expiry.SelectedIndex = 1;
        _option.Toggled += (_, _) => ShowExpiry();
        RequestedTheme = Theme.Element;
        Content = new StackPanel { Spacing = 8, Children = { _subtitle, _description, _option, _hint, _expiry } };
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
    }

    public string Subtitle { get => _subtitle.Text; set => _subtitle.Text = value; }
    public string Description { get => _description.Text; set => _description.Text = value; }
    public string OptionLabel { get => _option.Header as string ?? ""; set => _option.Header = value; }
    public string OptionHint { get => _hint.Text; set => _hint.Text = value; }
    public string OptionVariant { get => _variant; set { _variant = value; ShowExpiry(); } }
    public bool OptionChecked { get => _option.IsOn; set { _option.IsOn = value; ShowExpiry(); } }
    public string ActionLabel { get => PrimaryButtonText; set => PrimaryButtonText = value; }

    /// <summary>When the chosen validity ends, as an ISO 8601 UTC time.</summary>
    public string SelectedExpiryIso => DateTimeOffset.UtcNow.Add(Expiries[Math.Max(0, _expiry.SelectedIndex)].Span).ToString("O");

    private void ShowExpiry() =>
        _expiry.Visibility = _variant == "expiry" && _option.IsOn ? Visibility.Visible : Visibility.Collapsed;
}
