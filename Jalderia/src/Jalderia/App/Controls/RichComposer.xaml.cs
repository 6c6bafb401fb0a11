/*
 * A rich-text message editor built on a RichEditBox. Key shortcuts and toolbar buttons toggle
 * formatting, and markdown-style markers typed into the text are replaced by the formatting they
 * stand for. SerializeHtml turns the document back into HTML. Formatting lives only in the
 * document itself: the code font name marks inline code, the CodeBlockBackground colour marks
 * code-block paragraphs, a left indent of 20 or more marks a quote, and a leading BulletPrefix
 * marks a bullet. The toolbar and the serializer read those same markers back. Dropped files and
 * pasted images leave the control only as events, and SetPendingAttachment shows whatever
 * attachment the host hands back.
 */
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
 

namespace Jalderia.App.Controls;

public sealed partial class RichComposer : UserControl
{
    /// <summary>
    /// Inline code is detected by a case-insensitive Contains on the font name, so any font name
    /// containing this string counts as code.
    /// </summary>
    private const string CodeFont = "Consolas";
    private const string UiFont = "Segoe UI";
    /// <summary>
    /// Bullets are plain text rather than a list format: ToggleBullet inserts or removes these two
    /// characters, and the toolbar and serializer test for them with an ordinal StartsWith.
    /// </summary>
    private const string BulletPrefix = "• ";
    /// <summary>
    /// This colour is the code-block marker: a paragraph is treated as code when its character
    /// background equals it exactly.
    /// </summary>
    private static readonly Windows.UI.Color CodeBlockBackground = Windows.UI.Color.FromArgb(255, 0x2B, 0x2D, 0x31);
    private static readonly Windows.UI.Color CodeBlockForeground = Windows.UI.Color.FromArgb(255, 0xF0, 0xF0, 0xF0);
    /// <summary>
    /// Set while ApplyInlineRule or TryToggleCodeFence rewrites text, so the TextChanged raised by
    /// their own SetText does not run the inline rules again on the rewritten paragraph.
    /// </summary>
    private bool _applyingRule;

    /// <summary>
    /// The change callback copies each new value into the inner editor's PlaceholderText.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(RichComposer),
            new PropertyMetadata("Message", (d, e) => { if (d is RichComposer c) c.EditorBox.PlaceholderText = (string)e.NewValue; }));

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    public static readonly DependencyProperty EditorFontSizeProperty =
        DependencyProperty.Register(nameof(EditorFontSize), typeof(double), typeof(RichComposer),
            new PropertyMetadata(14d, (d, e) =>
            {
                // The callback runs only when the value changes; the constructor copies the
                // initial value itself.
                if (d is RichComposer c) c.EditorBox.FontSize = (double)e.NewValue;
            }));

    public double EditorFontSize
    {
        get => (double)GetValue(EditorFontSizeProperty);
        set => SetValue(EditorFontSizeProperty, value);
    }

    public event EventHandler? SendRequested;
    public event EventHandler? TextChanged;
    public event EventHandler? EmojiRequested;
    public event EventHandler? AttachRequested;
    /// <summary>
    /// Both events only hand data to the host (storage items, or encoded image bytes from a drop or
    /// a clipboard paste); the control uploads nothing itself.
    /// </summary>
    public event Action<IReadOnlyList<Windows.Storage.IStorageItem>>? FilesDropped;
    public event Action<byte[]>? ImagePasted;
    public event EventHandler? AttachmentRemoved;

    /// <summary>
    /// These expose inner elements of the control to the host.
    /// </summary>
    public RichEditBox Editor => EditorBox;
    public FrameworkElement EmojiAnchor => EmojiButton;
    public FrameworkElement AttachAnchor => AttachButton;

    /// <summary>
    /// No backing field: the value is read from and written to the attach button's Visibility
    /// directly.
    /// </summary>
    public bool ShowAttach
    {
        get => AttachButton.Visibility == Visibility.Visible;
        set => AttachButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public RichComposer()
    {
        InitializeComponent();
        // A PropertyMetadata callback does not fire for the default value, so the default size of
        // 14 is copied into the editor here.
        EditorBox.FontSize = EditorFontSize;
        EditorBox.TextChanged += (_, _) =>
        {
            // The markdown rules run before the toolbar refresh and the public event, so both see
            // the text after a marker such as **x** has been replaced.
            if (!_applyingRule) ApplyInlineMarkdownRules();
            UpdateToolbarState(); TextChanged?.Invoke(this, EventArgs.Empty);
        };
        EditorBox.SelectionChanged += (_, _) => UpdateToolbarState();
        EditorBox.PreviewKeyDown += Editor_PreviewKeyDown;
        // The control and the editor both accept drops, so files dropped on either area end up in
        // the same handlers.
        AllowDrop = true;
        DragOver += Composer_DragOver;
        Drop += Composer_Drop;
        EditorBox.AllowDrop = true;
        EditorBox.DragOver += Composer_DragOver;
        // The drop handler is registered once, with handledEventsToo, so it still runs after
        // RichEditBox has marked the drop handled for its own text drop.
        EditorBox.AddHandler(UIElement.DragOverEvent, new DragEventHandler(Composer_DragOver), true);
        EditorBox.AddHandler(UIElement.DropEvent, new DragEventHandler(Composer_Drop), true);
    }

    /// <summary>
    /// Every drag is offered as a copy labelled "Attach", whatever the dragged content is.
    /// </summary>
    private void Composer_DragOver(object sender, DragEventArgs e)
    {
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "Attach";
    }

    /// <summary>
    /// The handler is async void and any exception ends it without raising an event. Storage items
    /// take priority. If the item list comes back empty, the handler falls through and checks for a
    /// bitmap.
    /// </summary>
    private async void Composer_Drop(object sender, DragEventArgs e)
    {
        try
        {
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                // Handled is set before the first await, so the drop stops here: the editor does
                // not also insert it as text and the page's drop handler does not upload it again.
                e.Handled = true;
                var items = await e.DataView.GetStorageItemsAsync();
                if (items.Count > 0)
                {
                    FilesDropped?.Invoke(items);
                    return;
                }
            }
            // The bitmap is read fully into memory and passed on as a byte array through
            // ImagePasted, the same path PasteClipboardImage uses.
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap))
            {
                e.Handled = true;
                var bitmap = await e.DataView.GetBitmapAsync();
                using var stream = await bitmap.OpenReadAsync();
                using var memory = new System.IO.MemoryStream();
                await stream.AsStreamForRead().CopyToAsync(memory);
                ImagePasted?.Invoke(memory.ToArray());
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Called synchronously from the key handler to decide whether to take over Ctrl+V. A clipboard
    /// error counts as no image, so the editor's own text paste goes ahead.
    /// </summary>
    private static bool ClipboardHasImage()
    {
        try { return Windows.ApplicationModel.DataTransfer.Clipboard.GetContent()
            .Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap); }
        catch { return false; }
    }

    /// <summary>
    /// Fired without awaiting from the key handler. The clipboard is checked again here because its
    /// content can change between the key press and this call.
    /// </summary>
    private async void PasteClipboardImage()
    {
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) return;
            var bitmap = await content.GetBitmapAsync();
            using var stream = await bitmap.OpenReadAsync();
            using var memory = new System.IO.MemoryStream();
            await stream.AsStreamForRead().CopyToAsync(memory);
            ImagePasted?.Invoke(memory.ToArray());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A null file hides and clears the pending bar. Otherwise the file name is always shown, and a
    /// preview appears only for image/ content types whose resolved URL parses as an absolute URI.
    /// </summary>
    public void SetPendingAttachment(Jalderia.Core.UploadedFile? file)
    {
        if (file == null)
        {
            PendingBar.Visibility = Visibility.Collapsed;
            PendingImage.Source = null;
            PendingImage.Visibility = Visibility.Collapsed;
            PendingName.Text = "";
            return;
        }
        PendingName.Text = file.Filename;
        PendingBar.Visibility = Visibility.Visible;
        var url = MessageVm.ResolveFileUrl(file.Url);
        if (file.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            PendingImage.Source = new BitmapImage(uri);
            PendingImage.Visibility = Visibility.Visible;
        }
        else
        {
            PendingImage.Source = null;
            PendingImage.Visibility = Visibility.Collapsed;
        }
    }

    private void RemovePending_Click(object sender, RoutedEventArgs e)
    {
        AttachmentRemoved?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A RichEditBox document ends with a '\r' paragraph mark. TrimEnd strips every trailing '\r',
    /// so "hi\r\r" returns "hi". Soft breaks ('\v') stay in the text.
    /// </summary>
    public string Text
    {
        get
        {
            EditorBox.Document.GetText(TextGetOptions.None, out string value);
            return value.TrimEnd('\r');
        }
    }

    /// <summary>
    /// A position in document characters, where each paragraph mark counts as one character.
    /// </summary>
    public int CaretPosition => EditorBox.Document.Selection.EndPosition;

    public string Html => SerializeHtml();

    /// <summary>
    /// SetText alone does not reset the formatting carried by the insertion point. Both the first
    /// character and the selection are therefore reset, so the next typed text starts plain,
    /// unindented and outside a code block.
    /// </summary>
    public void Clear()
    {
        EditorBox.Document.SetText(TextSetOptions.None, string.Empty);
        var range = EditorBox.Document.GetRange(0, 1);
        ResetCharacterFormat(range.CharacterFormat);
        range.ParagraphFormat.SetIndents(0, 0, 0);
        var selection = EditorBox.Document.Selection;
        selection.SetRange(0, 0);
        ResetCharacterFormat(selection.CharacterFormat);
        selection.ParagraphFormat.SetIndents(0, 0, 0);
        UpdateToolbarState();
    }

    public void FocusEditor()
    {
        EditorBox.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// TypeText replaces the current selection and leaves the caret after the inserted text, as if
    /// it had been typed.
    /// </summary>
    public void InsertText(string value)
    {
        EditorBox.Document.Selection.TypeText(value);
        FocusEditor();
    }

    /// <summary>
    /// The caret goes right after the replacement. For start 5, end 8 and "hello", the caret ends
    /// at 10.
    /// </summary>
    public void ReplaceRange(int start, int end, string replacement)
    {
        var range = EditorBox.Document.GetRange(start, end);
        var next = start + replacement.Length;
        range.SetText(TextSetOptions.None, replacement);
        EditorBox.Document.Selection.SetRange(next, next);
        FocusEditor();
    }

    /// <summary>
    /// Runs only with a collapsed selection and never inside a code-block paragraph. Each pattern
    /// is anchored at the caret, so it fires only when a closing marker has just been typed. Rules
    /// are tried in the order code, bold, strike, italic, and the first match wins. For "say
    /// **hi**" with the caret at 10, bold matches at index 4, and positions 4..10 become a bold
    /// "hi".
    /// </summary>
    private void ApplyInlineMarkdownRules()
    {
        var selection = EditorBox.Document.Selection;
        if (selection.Length != 0) return;
        var caret = selection.EndPosition;
        var paragraph = EditorBox.Document.GetRange(caret, caret);
        paragraph.Expand(TextRangeUnit.Paragraph);
        var paragraphStart = paragraph.StartPosition;
        paragraph.GetText(TextGetOptions.None, out string rawText);
        rawText = rawText.TrimEnd('\r');
        if (paragraph.CharacterFormat.BackgroundColor == CodeBlockBackground) return;
        // The clamp keeps the offset inside the trimmed text, for example when the caret sits past
        // the paragraph's last character.
        var offset = Math.Clamp(caret - paragraphStart, 0, rawText.Length);
        var before = rawText[..offset];
        var match = System.Text.RegularExpressions.Regex.Match(before, "`([^`\\n]+)`$");
        if (match.Success)
        {
            ApplyInlineRule(paragraphStart + match.Index, caret, match.Groups[1].Value, "code");
            return;
        }
        // Bold is tested before italic, and the italic lookbehind rejects a star preceded by
        // another. Typing the first closing star of "**x*" therefore does not turn "*x*" italic.
        match = System.Text.RegularExpressions.Regex.Match(before, @"\*\*([^*\n]+)\*\*$");
        if (match.Success) { ApplyInlineRule(paragraphStart + match.Index, caret, match.Groups[1].Value, "bold"); return; }
        match = System.Text.RegularExpressions.Regex.Match(before, @"~~([^~\n]+)~~$");
        if (match.Success) { ApplyInlineRule(paragraphStart + match.Index, caret, match.Groups[1].Value, "strike"); return; }
        match = System.Text.RegularExpressions.Regex.Match(before, @"(?<!\*)\*([^*\n]+)\*(?!\*)$");
        if (match.Success) ApplyInlineRule(paragraphStart + match.Index, caret, match.Groups[1].Value, "italic");
    }

    /// <summary>
    /// The whole marker span [start, end) is replaced by its inner text. Only that text gets the
    /// format, and the caret goes after it: with start 4 and content "hi", the caret lands at 6.
    /// Any other kind only strips the markers.
    /// </summary>
    private void ApplyInlineRule(int start, int end, string content, string kind)
    {
        _applyingRule = true;
        EditorBox.Document.GetRange(start, end).SetText(TextSetOptions.None, content);
        var next = start + content.Length;
        var format = EditorBox.Document.GetRange(start, next).CharacterFormat;
        switch (kind)
        {
            case "code": format.Name = CodeFont; break;
            case "bold": format.Bold = FormatEffect.On; break;
            case "italic": format.Italic = FormatEffect.On; break;
            case "strike": format.Strikethrough = FormatEffect.On; break;
        }
        EditorBox.Document.Selection.SetRange(next, next);
        _applyingRule = false;
        UpdateToolbarState();
    }

    /// <summary>
    /// Called on plain Enter. In a normal paragraph, "```" optionally followed by a tag of letters,
    /// digits or _+.- opens a code block; the tag is discarded. Inside a code block, a paragraph
    /// that is exactly "```" after trimming closes it. Returning true stops Enter from sending the
    /// message.
    /// </summary>
    private bool TryToggleCodeFence()
    {
        var caret = EditorBox.Document.Selection.EndPosition;
        var current = EditorBox.Document.GetRange(caret, caret);
        current.Expand(TextRangeUnit.Paragraph);
        current.GetText(TextGetOptions.None, out string rawText);
        rawText = rawText.TrimEnd('\r');
        var text = rawText.Trim();
        var blockOn = current.CharacterFormat.BackgroundColor == CodeBlockBackground;
        if (!blockOn && System.Text.RegularExpressions.Regex.IsMatch(text, @"^```[A-Za-z0-9_+.-]*$"))
        {
            _applyingRule = true;
            var start = current.StartPosition;
            // Only the line's characters are removed and its paragraph mark stays, so the same
            // paragraph is then reformatted, with the caret at its start.
            EditorBox.Document.GetRange(start, start + rawText.Length).SetText(TextSetOptions.None, string.Empty);
            var range = EditorBox.Document.GetRange(start, start);
            range.Expand(TextRangeUnit.Paragraph);
            ApplyCodeBlock(range, true);
            var selection = EditorBox.Document.Selection;
            selection.SetRange(start, start);
            // The collapsed selection is formatted too, so the next typed character carries the
            // code-block style.
            ApplyCodeBlockCharacter(selection.CharacterFormat, true);
            _applyingRule = false;
            UpdateToolbarState();
            return true;
        }
        if (blockOn && text == "```")
        {
            _applyingRule = true;
            var start = current.StartPosition;
            EditorBox.Document.GetRange(start, start + rawText.Length).SetText(TextSetOptions.None, string.Empty);
            var range = EditorBox.Document.GetRange(start, start);
            range.Expand(TextRangeUnit.Paragraph);
            ApplyCodeBlock(range, false);
            var selection = EditorBox.Document.Selection;
            selection.SetRange(start, start);
            ApplyCodeBlockCharacter(selection.CharacterFormat, false);
            _applyingRule = false;
            UpdateToolbarState();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Expanding to whole paragraphs keeps block formatting line-wide, even when the range spans
    /// several lines.
    /// </summary>
    private static void ApplyCodeBlock(ITextRange range, bool on)
    {
        range.Expand(TextRangeUnit.Paragraph);
        ApplyCodeBlockCharacter(range.CharacterFormat, on);
    }

    /// <summary>
    /// Switching off restores UiFont, a transparent background and Theme.TextPrimary. This also
    /// clears any inline code font inside the paragraph.
    /// </summary>
    private static void ApplyCodeBlockCharacter(ITextCharacterFormat f, bool on)
    {
        f.Name = on ? CodeFont : UiFont;
        f.BackgroundColor = on ? CodeBlockBackground : Colors.Transparent;
        f.ForegroundColor = on ? CodeBlockForeground : Theme.TextPrimary;
    }

    /// <summary>
    /// Clears only the properties this control sets; font size is left alone.
    /// </summary>
    private static void ResetCharacterFormat(ITextCharacterFormat f)
    {
        f.Bold = FormatEffect.Off;
        f.Italic = FormatEffect.Off;
        f.Strikethrough = FormatEffect.Off;
        f.Name = UiFont;
        f.BackgroundColor = Colors.Transparent;
        f.ForegroundColor = Theme.TextPrimary;
    }

    /// <summary>
    /// Enter is always handled, so it never inserts a paragraph break itself. Shift+Enter inserts a
    /// soft break, Ctrl+Enter does nothing, and plain Enter toggles a code fence or otherwise
    /// requests a send.
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var ctrl = IsDown(Windows.System.VirtualKey.Control);
        var shift = IsDown(Windows.System.VirtualKey.Shift);
        var alt = IsDown(Windows.System.VirtualKey.Menu);
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            if (shift) InsertSoftBreak();
            else if (!ctrl && !TryToggleCodeFence()) SendRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (ctrl && !shift && !alt && e.Key == Windows.System.VirtualKey.V && ClipboardHasImage())
        {
            e.Handled = true;
            PasteClipboardImage();
        }
        else if (ctrl && !shift && !alt)
        {
            // Shift is excluded here, so Ctrl+B means bold while Ctrl+Shift+B reaches the quote
            // branch below.
            switch (e.Key)
            {
                case Windows.System.VirtualKey.B: ToggleBold(); e.Handled = true; break;
                case Windows.System.VirtualKey.I: ToggleItalic(); e.Handled = true; break;
                case Windows.System.VirtualKey.E: ToggleCode(); e.Handled = true; break;
            }
        }
        else if (ctrl && shift && !alt)
        {
            switch (e.Key)
            {
                case Windows.System.VirtualKey.X: ToggleStrike(); e.Handled = true; break;
                case Windows.System.VirtualKey.B: ToggleQuote(); e.Handled = true; break;
                case Windows.System.VirtualKey.Number8: ToggleBullet(); e.Handled = true; break;
            }
        }
        else if (ctrl && alt && e.Key == Windows.System.VirtualKey.C) { ToggleCodeBlock(); e.Handled = true; }
    }

    /// <summary>
    /// Reads the key state when the event fires; HasFlag(Down) ignores the separate Locked toggle
    /// bit.
    /// </summary>
    private static bool IsDown(Windows.System.VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// "\v" is a line break inside the paragraph rather than a new paragraph, so the serializer
    /// keeps it within one line and maps it to a newline or &lt;br/&gt;.
    /// </summary>
    private void InsertSoftBreak()
    {
        EditorBox.Document.Selection.TypeText("\v");
    }

    private void Emoji_Click(object sender, RoutedEventArgs e) => EmojiRequested?.Invoke(this, EventArgs.Empty);
    private void Send_Click(object sender, RoutedEventArgs e) => SendRequested?.Invoke(this, EventArgs.Empty);
    private void Attach_Click(object sender, RoutedEventArgs e) => AttachRequested?.Invoke(this, EventArgs.Empty);
    private void Bold_Click(object sender, RoutedEventArgs e) => ToggleBold();
    private void Italic_Click(object sender, RoutedEventArgs e) => ToggleItalic();
    private void Strike_Click(object sender, RoutedEventArgs e) => ToggleStrike();
    private void Code_Click(object sender, RoutedEventArgs e) => ToggleCode();
    private void CodeBlock_Click(object sender, RoutedEventArgs e) => ToggleCodeBlock();
    private void Quote_Click(object sender, RoutedEventArgs e) => ToggleQuote();
    private void Bullet_Click(object sender, RoutedEventArgs e) => ToggleBullet();

    /// <summary>
    /// On a mixed selection Bold is not On, so the first toggle switches it on. With an empty
    /// selection, only the insertion format changes.
    /// </summary>
    private void ToggleBold()
    {
        var f = EditorBox.Document.Selection.CharacterFormat;
        f.Bold = f.Bold == FormatEffect.On ? FormatEffect.Off : FormatEffect.On;
        FocusEditor();
    }

    private void ToggleItalic()
    {
        var f = EditorBox.Document.Selection.CharacterFormat;
        f.Italic = f.Italic == FormatEffect.On ? FormatEffect.Off : FormatEffect.On;
        FocusEditor();
    }

    private void ToggleStrike()
    {
        var f = EditorBox.Document.Selection.CharacterFormat;
        f.Strikethrough = f.Strikethrough == FormatEffect.On ? FormatEffect.Off : FormatEffect.On;
        FocusEditor();
    }

    /// <summary>
    /// A mixed-font selection can report an empty or null name, which counts as not code, so the
    /// toggle applies the code font.
    /// </summary>
    private void ToggleCode()
    {
        var f = EditorBox.Document.Selection.CharacterFormat;
        var isCode = (f.Name ?? "").Contains(CodeFont, StringComparison.OrdinalIgnoreCase);
        f.Name = isCode ? UiFont : CodeFont;
        FocusEditor();
    }

    /// <summary>
    /// The on or off state comes from the whole paragraphs under the selection. The selection then
    /// collapses to its old end, and that insertion point gets the same style.
    /// </summary>
    private void ToggleCodeBlock()
    {
        var sel = EditorBox.Document.Selection;
        var savedCaret = sel.EndPosition;
        var probe = EditorBox.Document.GetRange(sel.StartPosition, sel.EndPosition);
        probe.Expand(TextRangeUnit.Paragraph);
        var blockOn = probe.CharacterFormat.BackgroundColor == CodeBlockBackground;
        ApplyCodeBlock(probe, !blockOn);
        sel.SetRange(savedCaret, savedCaret);
        ApplyCodeBlockCharacter(sel.CharacterFormat, !blockOn);
        FocusEditor();
    }

    /// <summary>
    /// A quote is a 24-point left indent plus italics. Any indent of 20 or more counts as on, so a
    /// paragraph at 24 toggles back to 0.
    /// </summary>
    private void ToggleQuote()
    {
        var sel = EditorBox.Document.Selection;
        var pos = sel.EndPosition;
        var probe = EditorBox.Document.GetRange(sel.StartPosition, sel.EndPosition);
        probe.Expand(TextRangeUnit.Paragraph);
        var on = probe.ParagraphFormat.LeftIndent < 20;
        // The arguments are first-line indent, left indent and right indent.
        probe.ParagraphFormat.SetIndents(0, on ? 24 : 0, 0);
        probe.CharacterFormat.Italic = on ? FormatEffect.On : FormatEffect.Off;
        sel.SetRange(pos, pos);
        sel.ParagraphFormat.SetIndents(0, on ? 24 : 0, 0);
        sel.CharacterFormat.Italic = on ? FormatEffect.On : FormatEffect.Off;
        FocusEditor();
    }

    /// <summary>
    /// Expand changes the selection itself to cover whole paragraphs. The prefix is tested and
    /// inserted or removed only at the start of the expanded range.
    /// </summary>
    private void ToggleBullet()
    {
        var sel = EditorBox.Document.Selection;
        sel.Expand(TextRangeUnit.Paragraph);
        var start = sel.StartPosition;
        sel.GetText(TextGetOptions.None, out string text);
        if (text.StartsWith(BulletPrefix, StringComparison.Ordinal))
            EditorBox.Document.GetRange(start, start + BulletPrefix.Length).SetText(TextSetOptions.None, string.Empty);
        else
            EditorBox.Document.GetRange(start, start).SetText(TextSetOptions.None, BulletPrefix);
        FocusEditor();
    }

    /// <summary>
    /// Reads the same markers the serializer uses. Quote and bullet state come from the paragraph
    /// containing the selection start.
    /// </summary>
    private void UpdateToolbarState()
    {
        var f = EditorBox.Document.Selection.CharacterFormat;
        var isCode = (f.Name ?? "").Contains(CodeFont, StringComparison.OrdinalIgnoreCase);
        SetActive(BoldButton, f.Bold == FormatEffect.On);
        SetActive(ItalicButton, f.Italic == FormatEffect.On);
        SetActive(StrikeButton, f.Strikethrough == FormatEffect.On);
        SetActive(CodeButton, isCode);
        SetActive(CodeBlockButton, f.BackgroundColor == CodeBlockBackground);
        var paragraph = EditorBox.Document.GetRange(EditorBox.Document.Selection.StartPosition, EditorBox.Document.Selection.StartPosition);
        paragraph.Expand(TextRangeUnit.Paragraph);
        SetActive(QuoteButton, paragraph.ParagraphFormat.LeftIndent >= 20);
        paragraph.GetText(TextGetOptions.None, out string line);
        SetActive(BulletButton, line.StartsWith(BulletPrefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// A fresh brush is created on every call.
    /// </summary>
    private static void SetActive(Button button, bool active)
    {
        button.Opacity = active ? 1.0 : 0.6;
        button.Foreground = new SolidColorBrush(active ? Theme.AccentText : Theme.TextSecondary);
    }

    /// <summary>
    /// The text is split at '\r' into paragraphs. Each paragraph takes line.Length characters plus
    /// one for its mark, which keeps pos aligned with document positions: for "a\rbb\r", "a" is
    /// 0..1 and "bb" is 2..4. A line is classed as bullet, then code block, then quote, then plain.
    /// Consecutive code lines share one &lt;pre&gt;&lt;code&gt;, joined by '\n', and consecutive
    /// bullets share one &lt;ul&gt;.
    /// </summary>
    private string SerializeHtml()
    {
        EditorBox.Document.GetText(TextGetOptions.None, out string text);
        // Text that is only a paragraph mark passes this test and becomes a single <p><br/></p>.
        if (string.IsNullOrEmpty(text)) return "";
        var lines = text.Replace("\r", "\n").Split('\n');
        var count = lines.Length;
        // The final paragraph mark leaves an empty last element, which is dropped here.
        if (count > 0 && lines[^1].Length == 0) count--;
        var html = new StringBuilder();
        var pos = 0;
        var inList = false;
        var inCodeBlock = false;
        for (var i = 0; i < count; i++)
        {
            var line = lines[i];
            var start = pos;
            var end = pos + line.Length;
            // An empty line gets a collapsed range, so its format is the one at that insertion
            // point.
            var paragraph = end > start ? EditorBox.Document.GetRange(start, end) : EditorBox.Document.GetRange(start, start);
            var pf = paragraph.ParagraphFormat;
            var cf = paragraph.CharacterFormat;
            var isBullet = line.StartsWith(BulletPrefix, StringComparison.Ordinal);
            var isCodeBlock = !isBullet && cf.BackgroundColor == CodeBlockBackground;
            var isQuote = !isBullet && !isCodeBlock && pf.LeftIndent >= 20;
            if (inCodeBlock && !isCodeBlock)
            {
                html.Append("</code></pre>");
                inCodeBlock = false;
            }
            if (isBullet)
            {
                if (!inList) { html.Append("<ul>"); inList = true; }
                html.Append("<li><p>").Append(BuildInlineHtml(start + BulletPrefix.Length, end)).Append("</p></li>");
            }
            else
            {
                if (inList) { html.Append("</ul>"); inList = false; }
                if (isCodeBlock)
                {
                    if (!inCodeBlock)
                    {
                        html.Append("<pre><code>");
                        inCodeBlock = true;
                    }
                    else
                    {
                        html.Append('\n');
                    }
                    // Code-block lines are HTML-encoded as plain text; inline formatting inside
                    // them is not emitted.
                    html.Append(System.Net.WebUtility.HtmlEncode(line.Replace('\v', '\n')));
                }
                else if (isQuote)
                    html.Append("<blockquote><p>").Append(BuildInlineHtml(start, end)).Append("</p></blockquote>");
                else { var p = BuildInlineHtml(start, end); html.Append("<p>").Append(p.Length == 0 ? "<br/>" : p).Append("</p>"); }
            }
            // Skips the one-character paragraph mark that follows the line.
            pos = end + 1;
        }
        if (inList) html.Append("</ul>");
        if (inCodeBlock) html.Append("</code></pre>");
        return html.ToString();
    }

    /// <summary>
    /// Walks the range one character at a time and groups runs that share the same bold, italic,
    /// strike and code flags. For "ab" with only "b" bold, the result is
    /// "a&lt;strong&gt;b&lt;/strong&gt;". Each character costs one GetRange call.
    /// </summary>
    private string BuildInlineHtml(int start, int end)
    {
        if (end <= start) return string.Empty;
        var result = new StringBuilder();
        for (var i = start; i < end;)
        {
            var probe = EditorBox.Document.GetRange(i, i + 1).CharacterFormat;
            var bold = probe.Bold == FormatEffect.On;
            var italic = probe.Italic == FormatEffect.On;
            var strike = probe.Strikethrough == FormatEffect.On;
            var code = (probe.Name ?? "").Contains(CodeFont, StringComparison.OrdinalIgnoreCase);
            var next = i + 1;
            while (next < end)
            {
                var f = EditorBox.Document.GetRange(next, next + 1).CharacterFormat;
                if ((f.Bold == FormatEffect.On) != bold || (f.Italic == FormatEffect.On) != italic
                    || (f.Strikethrough == FormatEffect.On) != strike
                    || ((f.Name ?? "").Contains(CodeFont, StringComparison.OrdinalIgnoreCase) != code)) break;
                next++;
            }
            EditorBox.Document.GetRange(i, next).GetText(TextGetOptions.None, out string raw);
            // Encoding happens before "<br/>" is inserted, so the tag itself is not escaped. Soft
            // breaks become '\n' first and then <br/>.
            var chunk = System.Net.WebUtility.HtmlEncode(raw.Replace('\v', '\n')).Replace("\n", "<br/>");
            if (code) chunk = "<code>" + chunk + "</code>";
            if (strike) chunk = "<s>" + chunk + "</s>";
            if (italic) chunk = "<em>" + chunk + "</em>";
            // Wrapping from the inside out gives the fixed nesting strong, em, s, code.
            if (bold) chunk = "<strong>" + chunk + "</strong>";
            result.Append(chunk);
            i = next;
        }
        return result.ToString();
    }
}
