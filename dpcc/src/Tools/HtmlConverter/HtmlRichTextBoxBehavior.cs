/*
 * Fills a RichTextBox from the small HTML subset the language texts use: <p> and <center> open a
 * paragraph (style font-size and text-align), <b>/<strong>, <i>/<em>, <u> and <span style> nest,
 * <br> breaks the line and <a href> makes a link. A link whose href starts with "cmd:" calls the
 * CallOnCmdLinkClicked delegate found in the RichTextBox's DataContext at click time; any other
 * link opens through the shell. Unknown tags are dropped, their text is kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace driverPackageControlCenter.Tools.HtmlConverter
{
    public static class HtmlRichTextBoxBehavior
    {
        /// <summary>
        /// Signature a RichTextBox's DataContext must have to receive "cmd:" link clicks. The full
        /// href, including the "cmd:" prefix, is passed on.
        /// </summary>
        public delegate void CallOnCmdLinkClicked(string uri);

        /// <summary>
        /// The comment branch comes first, so a comment's contents never turn into tags, and since
        /// it has no group 2 it produces no token. For a tag, group 1 holds the slash, group 2 the
        /// name and group 3 the raw attribute text. Quoted values may contain '&gt;', so in &lt;a
        /// href='x&gt;y'&gt; the tag ends only after the closing quote.
        /// </summary>
        private static readonly Regex tagRegex = new Regex(@"<!--.*?-->|<(/?)([a-zA-Z][a-zA-Z0-9]*)((?:[^>'""]|'[^']*'|""[^""]*"")*)>", RegexOptions.Singleline);
        /// <summary>
        /// A value may be single-quoted (group 2), double-quoted (group 3) or bare up to whitespace
        /// or '&gt;' (group 4). An attribute written without "=value" does not match at all.
        /// </summary>
        private static readonly Regex attrRegex = new Regex(@"([a-zA-Z-]+)\s*=\s*(?:'([^']*)'|""([^""]*)""|([^\s>]+))");

        /// <summary>
        /// Splits html into text and tag tokens: Text carries the decoded text, OpeningTagStart and
        /// ClosingTagStart the lower-case tag name and its attribute text; comments are skipped.
        /// </summary>
        private static List<(HtmlTokenType Type, string Value, string Attributes)> Tokenize(string html)
        {
            var tokens = new List<(HtmlTokenType, string, string)>();
            int pos = 0;
            foreach (Match m in tagRegex.Matches(html))
            {
                // Text is entity-decoded only after it has been split from the tags. So
                // "&lt;b&gt;" becomes the literal text "<b>" and is never read as a tag, while "a
                // &amp; b" becomes "a & b".
                if (m.Index > pos)
                    tokens.Add((HtmlTokenType.Text, WebUtility.HtmlDecode(html.Substring(pos, m.Index - pos)), null));
                if (m.Groups[2].Success)
                    tokens.Add((m.Groups[1].Value == "/" ? HtmlTokenType.ClosingTagStart : HtmlTokenType.OpeningTagStart, m.Groups[2].Value.ToLowerInvariant(), m.Groups[3].Value));
                // A comment match still moves pos past itself, so its text is skipped and not
                // emitted as a Text token.
                pos = m.Index + m.Length;
            }
            if (pos < html.Length)
                tokens.Add((HtmlTokenType.Text, WebUtility.HtmlDecode(html.Substring(pos)), null));
            tokens.Add((HtmlTokenType.EOF, null, null));
            return tokens;
        }

        /// <summary>
        /// Returns the value of the first attribute whose name matches without regard to case. It
        /// returns null when there is none; a quoted empty value gives "".
        /// </summary>
        private static string Attribute(string attributes, string name)
        {
            foreach (Match m in attrRegex.Matches(attributes ?? ""))
            {
                if (m.Groups[1].Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
            }
            return null;
        }

        /// <summary>
        /// Applies font-size (px or plain number) and text-align of a style attribute.
        /// </summary>
        private static void ApplyStyle(TextElement element, string attributes)
        {
            string style = Attribute(attributes, "style");
            if (style == null) return;
            foreach (string decl in style.Split(';'))
            {
                // The split is limited to two parts, so a value that itself contains ':' stays
                // whole.
                string[] kv = decl.Split(new[] { ':' }, 2);
                if (kv.Length != 2) continue;
                string key = kv[0].Trim().ToLowerInvariant();
                string value = kv[1].Trim().ToLowerInvariant();
                // "14px" loses "px" and parses as 14.0 in invariant culture, so "12.5" works under
                // any locale; units such as "1em" fail and are ignored. A text-align value such as
                // "center" or "Justify" is matched to TextAlignment without regard to case, and
                // only on paragraphs.
                if (key == "font-size" && double.TryParse(value.Replace("px", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size))
                    element.FontSize = size;
                else if (key == "text-align" && element is Paragraph para && Enum.TryParse(value, true, out TextAlignment align))
                    para.TextAlignment = align;
            }
        }

        /// <summary>
        /// Always builds a new FlowDocument and replaces the box's document; null html gives one
        /// empty paragraph. The stack holds the currently open inline tags, innermost on top.
        /// </summary>
        public static void SetText(RichTextBox rtb, string html)
        {
            FlowDocument doc = new FlowDocument();
            Paragraph para = new Paragraph();
            doc.Blocks.Add(para);
            Stack<(string Name, Span Span)> spans = new Stack<(string, Span)>();

            foreach (var token in Tokenize(html ?? ""))
            {
                // New content goes into the innermost open span, or straight into the paragraph
                // when none is open.
                InlineCollection inlines = spans.Count > 0 ? spans.Peek().Span.Inlines : para.Inlines;
                if (token.Type == HtmlTokenType.Text)
                {
                    // Blanks before a paragraph's first content show nothing, as in a browser.
                    if (inlines == para.Inlines && inlines.Count == 0 && token.Value.Trim() == "") continue;
                    inlines.Add(new Run(token.Value));
                }
                else if (token.Type == HtmlTokenType.OpeningTagStart)
                {
                    // For br, block tags and unknown tags span stays null, so nothing is pushed
                    // and the text that follows lands in the enclosing element.
                    Span span = null;
                    switch (token.Value)
                    {
                        case "br":
                            inlines.Add(new LineBreak());
                            break;
                        case "p":
                        case "div":
                        case "center":
                            // A new paragraph unless the current one is still empty.
                            spans.Clear();
                            // Block tags close every open inline tag, so in "<b>x<p>y" the y is
                            // not bold.
                            if (para.Inlines.Count > 0)
                            {
                                para = new Paragraph();
                                doc.Blocks.Add(para);
                            }
                            // Center is set before ApplyStyle, so a text-align in the style
                            // attribute wins over it.
                            if (token.Value == "center") para.TextAlignment = TextAlignment.Center;
                            ApplyStyle(para, token.Attributes);
                            break;
                        case "b":
                        case "strong":
                            span = new Bold();
                            break;
                        case "i":
                        case "em":
                            span = new Italic();
                            break;
                        case "u":
                            span = new Underline();
                            break;
                        case "span":
                        case "font":
                            span = new Span();
                            break;
                        case "a":
                            string href = Attribute(token.Attributes, "href") ?? "";
                            Hyperlink link = new Hyperlink();
                            // The href and the box are captured per link, so the DataContext
                            // delegate is looked up at click time, not at build time.
                            link.Click += (s, e) => OnLinkClicked(rtb, href);
                            span = link;
                            break;
                    }
                    if (span != null)
                    {
                        ApplyStyle(span, token.Attributes);
                        inlines.Add(span);
                        spans.Push((token.Value, span));
                    }
                }
                else if (token.Type == HtmlTokenType.ClosingTagStart)
                {
                    // A closing block tag always starts a fresh paragraph, even if the current one
                    // is empty. In "<p>a</p><p>b</p>", the second <p> reuses the empty paragraph
                    // left by the first </p>.
                    if (token.Value == "p" || token.Value == "div" || token.Value == "center")
                    {
                        spans.Clear();
                        para = new Paragraph();
                        doc.Blocks.Add(para);
                    }
                    else if (spans.Count > 0 && spans.Peek().Name == token.Value)
                    {
                        // Only a closing tag that matches the top of the stack pops it, so
                        // "<b><i>x</b>" leaves both tags open for the text that follows.
                        spans.Pop();
                    }
                }
            }

            // Drops the trailing empty paragraph that a final closing block tag leaves, but always
            // keeps at least one block.
            if (para.Inlines.Count == 0 && doc.Blocks.Count > 1) doc.Blocks.Remove(para);
            // Links are only clickable in an enabled document.
            rtb.IsDocumentEnabled = true;
            rtb.Document = doc;
        }

        private static void OnLinkClicked(RichTextBox rtb, string href)
        {
            // Without a matching delegate in the DataContext, a "cmd:" link does nothing.
            if (href.StartsWith("cmd:", StringComparison.OrdinalIgnoreCase))
            {
                (rtb.DataContext as CallOnCmdLinkClicked)?.Invoke(href);
                return;
            }
            try
            {
                // Any other href goes to Process.Start; an exception is swallowed, so a link that
                // cannot be opened does nothing.
                Process.Start(href);
            }
            catch (Exception)
            {
            }
        }
    }
}
