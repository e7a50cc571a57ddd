using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace v2rayN.Views;

/// <summary>
/// Окно просмотра юридического документа. <br/>
/// Контент приходит с API в виде лёгкого HTML — простого набора тегов.
/// Переводим его в <see cref="FlowDocument"/> с нативными блоками WPF,
/// чтобы читать внутри приложения без внешнего браузера.
/// </summary>
public partial class LegalDocWindow : Window
{
    /// <summary>
    /// Создаёт окно с заголовком и HTML-контентом документа.
    /// </summary>
    public LegalDocWindow(string title, string content)
    {
        InitializeComponent();
        Title = title;
        lblTitle.Text = title;
        docViewer.Document = BuildDocument(content);
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------
    // Конвертация HTML → FlowDocument
    // ------------------------------------------------------------------

    private FlowDocument BuildDocument(string html)
    {
        FlowDocument doc = new()
        {
            FontFamily = (FontFamily)FindResource("FdBody"),
            FontSize = 13,
            LineHeight = 20,
            PagePadding = new Thickness(0),
            Foreground = (Brush)FindResource("FdTextPrimaryBrush"),
        };

        foreach (Block block in SplitIntoBlocks(html ?? string.Empty))
        {
            doc.Blocks.Add(block);
        }

        // Empty or null content, or markup that produces only whitespace, still shows a
        // placeholder paragraph instead of a blank viewer.
        if (doc.Blocks.Count == 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("Документ пока не заполнен.")));
        }

        return doc;
    }

    /// <summary>
    /// Грубый сплит на «абзацные» блоки. Подрезаем <c>&lt;br&gt;</c>, считаем
    /// что <c>&lt;p&gt;</c>/<c>&lt;div&gt;</c> и заголовки — границы параграфов,
    /// остальное — текст inline-параграфа.
    /// </summary>
    private IEnumerable<Block> SplitIntoBlocks(string html)
    {
        // The order of these replacements matters: <br> and </p> become newlines before the
        // opening-tag patterns run, and the "\n\n" pairs left after them are what Regex.Split
        // below uses as paragraph boundaries.
        string normalized = Regex.Replace(html, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*/\s*p\s*>", "\n\n", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*p[^>]*>", string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*/\s*(div|tr)\s*>", "\n", RegexOptions.IgnoreCase);
        // Each <li> starts a new line with a bullet; </li> is dropped because the next <li> or the
        // closing </ul>/</ol> already supplies the line break.
        normalized = Regex.Replace(normalized, @"<\s*li[^>]*>", "\n• ", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*/\s*li\s*>", string.Empty, RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*/?\s*(ul|ol)[^>]*>", "\n", RegexOptions.IgnoreCase);
        // Headings are turned into a blank line plus <b>…</b>, so each heading starts its own
        // block and ParseInlines then renders it as a SemiBold run.
        normalized = Regex.Replace(normalized, @"<\s*h[1-6][^>]*>", "\n\n<b>", RegexOptions.IgnoreCase);
        normalized = Regex.Replace(normalized, @"<\s*/\s*h[1-6]\s*>", "</b>\n", RegexOptions.IgnoreCase);

        // Убираем пустые строки в начале и конце, режем по двойным переносам.
        string[] chunks = Regex.Split(normalized, @"\n\s*\n");
        foreach (string chunk in chunks)
        {
            // Single newlines that survive inside a chunk are kept; ParseInlines turns them into
            // LineBreak elements.
            string trimmed = chunk.Trim('\n', ' ', '\t', '\r');
            if (trimmed.Length == 0) continue;

            Paragraph paragraph = new() { Margin = new Thickness(0, 0, 0, 10) };
            foreach (Inline inline in ParseInlines(trimmed))
            {
                paragraph.Inlines.Add(inline);
            }

            yield return paragraph;
        }
    }

    /// <summary>
    /// Разбирает inline-разметку: <c>&lt;b&gt;</c>/<c>&lt;strong&gt;</c> и
    /// <c>&lt;i&gt;</c>/<c>&lt;em&gt;</c> переводятся в FontWeight и FontStyle,
    /// переносы строк — в <see cref="LineBreak"/>.
    /// </summary>
    private static IEnumerable<Inline> ParseInlines(string chunk)
    {
        StringBuilder buffer = new();
        int bold = 0;
        int italic = 0;
        List<Inline> result = [];

        void Flush()
        {
            if (buffer.Length == 0) return;
            // Entities are decoded only here, after tag parsing, so an encoded &lt; is never
            // mistaken for the start of a tag.
            Run run = new(WebUtility.HtmlDecode(buffer.ToString()));
            if (bold > 0) run.FontWeight = FontWeights.SemiBold;
            if (italic > 0) run.FontStyle = FontStyles.Italic;
            result.Add(run);
            buffer.Clear();
        }

        int i = 0;
        while (i < chunk.Length)
        {
            if (chunk[i] == '<')
            {
                // A '<' with no matching '>' later in the chunk is kept as literal text rather
                // than dropping the rest of the chunk.
                int close = chunk.IndexOf('>', i);
                if (close < 0)
                {
                    buffer.Append(chunk[i]);
                    i++;
                    continue;
                }

                string rawTag = chunk.Substring(i + 1, close - i - 1).Trim().ToLowerInvariant();
                bool closing = rawTag.StartsWith("/");
                // "/B class=x" reduces to "b": case is lowered, the leading slash is stripped,
                // attributes are cut at the first space, and a self-closing slash is trimmed.
                string tagName = rawTag.TrimStart('/').Split(' ')[0].TrimEnd('/');

                switch (tagName)
                {
                    case "b" or "strong":
                        // Pending text is flushed before the nesting depth changes so that it
                        // keeps the style in force while it was collected.
                        Flush();
                        // A depth counter lets nested tags work, for example <b><strong>x</strong>
                        // y</b> keeps y bold. The clamp at zero stops a stray closing tag from
                        // pushing the depth negative.
                        if (closing) bold = Math.Max(0, bold - 1);
                        else bold++;
                        break;
                    case "i" or "em":
                        Flush();
                        if (closing) italic = Math.Max(0, italic - 1);
                        else italic++;
                        break;
                    default:
                        // Inline-тег без визуального эффекта — пропускаем разметку,
                        // продолжаем копить текст.
                        break;
                }

                i = close + 1;
                continue;
            }

            if (chunk[i] == '\n')
            {
                Flush();
                result.Add(new LineBreak());
                i++;
                continue;
            }

            buffer.Append(chunk[i]);
            i++;
        }

        Flush();
        return result;
    }
}
