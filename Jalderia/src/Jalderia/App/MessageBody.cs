using System.Net;
using System.Text.RegularExpressions;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Jalderia.App;

/// <summary>
/// Renders the tiny HTML subset Jalderia message bodies carry:
/// <c>&lt;br&gt;</c>, <c>&lt;b&gt;</c>/<c>&lt;strong&gt;</c>, <c>&lt;i&gt;</c>/<c>&lt;em&gt;</c>,
/// <c>&lt;s&gt;</c>/<c>&lt;del&gt;</c>, <c>&lt;code&gt;</c>, <c>&lt;pre&gt;</c>,
/// <c>&lt;div&gt;</c>, <c>&lt;p&gt;</c>, <c>&lt;blockquote&gt;</c>, <c>&lt;li&gt;</c>
/// plus `data-type="mention"` spans. Emoticons get replaced in plain text outside code.
/// Bound via the <see cref="HtmlProperty"/> attached property.
/// </summary>
public static class MessageBody
{
    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached(
            "Html",
            typeof(string),
            typeof(MessageBody),
            new PropertyMetadata("", OnHtmlChanged));

    public static string GetHtml(DependencyObject element) => (string)element.GetValue(HtmlProperty);
    public static void SetHtml(DependencyObject element, string value) => element.SetValue(HtmlProperty, value);

    private static void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is RichTextBlock rtb)
        {
            Render(rtb, (string)e.NewValue);
        }
    }

    /// <summary>
    /// Single pass over tags: formatting is tracked as flags, not a tree, so a close tag clears its
    /// flag whatever was opened, and nested same tags do not stack. Unknown tags are dropped and
    /// keep their inner text.
    /// </summary>
    private static void Render(RichTextBlock target, string html)
    {
        target.Blocks.Clear();
        if (string.IsNullOrEmpty(html))
        {
            return;
        }

        var paragraph = new Paragraph();
        var bold = false;
        var italic = false;
        var code = false;
        var strike = false;
        var pre = false;
        var inQuote = false;
        var inList = false;
        Brush? mentionBrush = null;

        // Adds the current paragraph only when it has content, so several block tags in a row
        // produce no empty paragraphs.
        void FlushParagraph()
        {
            if (paragraph.Inlines.Count > 0)
            {
                target.Blocks.Add(paragraph);
                paragraph = new Paragraph();
            }
        }

        void AddText(string raw)
        {
            // Decode entities only now, after we've identified tag boundaries by the
            // raw-text pass above — otherwise a literal `&lt;b&gt;` would decode into
            // something that looks like a tag and be re-interpreted as one.
            var decoded = WebUtility.HtmlDecode(raw);
            if (decoded.Length == 0)
            {
                return;
            }
            // Newlines in plain text become <LineBreak/>, not raw \n, so `<br>`-less
            // multi-line messages and pasted plain text render consistently.
            var pieces = decoded.Split('\n');
            for (var i = 0; i < pieces.Length; i++)
            {
                if (i > 0)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
                if (pieces[i].Length == 0)
                {
                    continue;
                }
                // <code>/<pre> are literal code: its text is rendered raw, with
                // emoticon conversion skipped. Everywhere else plain text has
                // emoticons converted on the way out.
                var rawText = code | pre;
                var converted = rawText ? pieces[i] : Emoticons.Replace(pieces[i]);
                var run = new Run { Text = converted };
                if (bold) run.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
                if (italic) run.FontStyle = Windows.UI.Text.FontStyle.Italic;
                if (rawText)
                {
                    run.FontFamily = new FontFamily("Consolas");
                    run.Foreground = new SolidColorBrush(Theme.TextPrimary);
                }
                if (strike) run.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                // Mention styling is applied after code styling, so a mention inside code keeps
                // the mention colour and weight.
                if (mentionBrush != null)
                {
                    run.Foreground = mentionBrush;
                    run.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                }
                paragraph.Inlines.Add(run);
            }
        }

        var idx = 0;
        foreach (Match tag in TagRegex.Matches(html))
        {
            if (tag.Index > idx)
            {
                // The text between the previous tag and this one is passed to AddText undecoded;
                // HtmlDecode runs only there.
                AddText(html[idx..tag.Index]);
            }

            var isClose = tag.Groups["close"].Success; // "/x" shape: "(?<close>/)?(?<name>..."
            var name = tag.Groups["name"].Value.ToLowerInvariant();
            var attrs = tag.Groups["attrs"].Value;

            switch (name)
            {
                case "br":
                    paragraph.Inlines.Add(new LineBreak());
                    break;
                case "div" or "p":
                    // Inside blockquotes and list items the enclosing block tag
                    // already breaks paragraphs, so these are ignored there.
                    if (!(inList || inQuote))
                    {
                        FlushParagraph();
                    }
                    break;
                case "strong" or "b":
                    bold = !isClose;
                    break;
                case "em" or "i":
                    italic = !isClose;
                    break;
                case "code":
                    code = !isClose;
                    break;
                case "del" or "s":
                    strike = !isClose;
                    break;
                case "pre":
                    pre = !isClose;
                    if (isClose)
                    {
                        FlushParagraph();
                    }
                    break;
                case "blockquote":
                    if (isClose)
                    {
                        FlushParagraph();
                        inQuote = false;
                    }
                    else
                    {
                        FlushParagraph();
                        inQuote = true;
                        // The quote mark goes into a fresh paragraph so it starts the quoted
                        // block; the same holds for the list bullet below.
                        paragraph.Inlines.Add(new Run { Text = "❝ " });
                    }
                    break;
                case "li":
                    if (isClose)
                    {
                        FlushParagraph();
                        inList = false;
                    }
                    else
                    {
                        FlushParagraph();
                        inList = true;
                        paragraph.Inlines.Add(new Run { Text = "• " });
                    }
                    break;
                case "span":
                    // Mentions: `@here` is highlighted in the warning colour and
                    // anything else in the accent colour, semi-bold. The mention span's
                    // visible label is its own inner text run (the `@`+name), appended
                    // by AddText as it already does.
                    if (attrs.Contains("data-type=\"mention\"", StringComparison.OrdinalIgnoreCase))
                    {
                        // "@here" is checked in the span's attributes, not its text, to choose the
                        // warning colour.
                        mentionBrush = isClose ? null : new SolidColorBrush(
                            attrs.Contains("@here", StringComparison.OrdinalIgnoreCase)
                                ? Theme.Warning
                                : Theme.AccentText);
                    }
                    break;
            }

            // Text after the last tag is added after the loop.
            idx = tag.Index + tag.Length;
        }

        if (idx < html.Length)
        {
            AddText(html[idx..]);
        }

        FlushParagraph();
    }

    /// <summary>
    /// Anything between &lt; and &gt; whose name starts with a letter or digit counts as a tag; "a
    /// &lt; b" stays text because a space follows "&lt;".
    /// </summary>
    private static readonly Regex TagRegex = new(
        @"<(?<close>/)?(?<name>[a-zA-Z0-9]+)(?<attrs>[^>]*)>", RegexOptions.Compiled);
}
