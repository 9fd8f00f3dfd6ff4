/*
 * Rewrites news HTML so that each script inside a mixed-language word gets its own font fallback.
 * Apply runs three passes in a fixed sequence. First it swaps the first copy of the base font
 * stack for a culture-specific one. Next, for "ar" only, it adds alignment styles to body, table
 * and td tags. Last it splits the markup into tags and text and wraps every word that holds more
 * than one script in one span per run. The segmenter copies tags, comments and head, script and
 * style content unchanged, so the earlier edits to tags pass through it intact.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace EvneVio.Core.Services;

/// <summary>
/// Prepares third-party HTML for rendering. Each contiguous run of a single
/// script inside a word that mixes scripts is wrapped in an inline span, so
/// the browser resolves font fallback per script run instead of per word.
/// </summary>
public static class HtmlTypography
{
    /// <summary>
    /// The host style sheet's default font stack. Its first occurrence in the
    /// HTML is replaced by the <see cref="LanguageFontFamilies"/> entry for the culture.
    /// </summary>
    public const string BaseFontFamily = "font-family: 'Inter', 'Noto Sans Arabic', 'Segoe UI', Arial, sans-serif;";

    /// <summary>
    /// cultureCode must not be null because it is used as a dictionary key. Both the font lookup
    /// and the "ar" test ignore case, so "AR" gets the Arabic font and layout. A culture that is
    /// not listed skips the first two steps and is only segmented.
    /// </summary>
    public static string Apply(string html, string cultureCode)
    {
        if (LanguageFontFamilies.TryGetValue(cultureCode, out var family))
            html = ReplaceFirst(html, BaseFontFamily, family);
        if (cultureCode.Equals("ar", StringComparison.OrdinalIgnoreCase))
            html = ApplyArabicLayout(html);
        // Segmentation runs for every culture, so "Hello世界" is split into spans even when the
        // culture is "en".
        return SegmentScripts(html);
    }

    /// <summary>
    /// Wraps mixed-script runs in inline spans. Tags and comments are copied
    /// untouched, whitespace-only text is left alone, and content inside a
    /// head, script or style element is never touched.
    /// </summary>
    public static string SegmentScripts(string html)
    {
        // TagRegex has a capture group, so Split keeps each matched tag or comment as its own
        // element between the text pieces; a text piece can be empty where two tags touch.
        string[] tokens = TagRegex.Split(html);
        var sb = new StringBuilder(html.Length + 256);
        bool inHead = false;
        bool inScriptOrStyle = false;

        foreach (string token in tokens)
        {
            // Any token that starts with '<' is treated as markup. This includes a text remainder
            // that begins with a '<' never closed by '>', which is copied unchanged.
            if (token.StartsWith('<'))
            {
                // inHead switches on at the opening head tag and off at the closing one, so text
                // between them, such as a title, is never wrapped in spans. Script and style code
                // is skipped the same way. A header tag is not a head tag.
                if (IsTag(token, "<head"))
                    inHead = true;
                else if (IsTag(token, "</head"))
                    inHead = false;
                else if (IsTag(token, "<script") || IsTag(token, "<style"))
                    inScriptOrStyle = true;
                else if (IsTag(token, "</script") || IsTag(token, "</style"))
                    inScriptOrStyle = false;
                sb.Append(token);
                continue;
            }

            // Whitespace-only text between tags needs no spans and is copied as-is.
            if (inHead || inScriptOrStyle || string.IsNullOrWhiteSpace(token))
            {
                sb.Append(token);
                continue;
            }

            sb.Append(SegmentText(token));
        }

        return sb.ToString();
    }

    /// <summary>
    /// True when the token starts with the given tag opening followed by a word boundary.
    /// </summary>
    private static bool IsTag(string token, string tagStart) =>
        Regex.IsMatch(token, "^" + tagStart + "\\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Splits one text node at whitespace and writes each word back either unchanged or as one span
    /// per script run, keeping every separator exactly as it was.
    /// </summary>
    private static string SegmentText(string text)
    {
        var sb = new StringBuilder(text.Length + 64);
        string[] words = WhitespaceRegex.Split(text); // odd indices are the whitespace separators
        foreach (string word in words)
        {
            // Text that starts or ends with whitespace produces an empty first or last element.
            // Those, like the captured separators, are appended unchanged.
            if (word.Length == 0 || string.IsNullOrWhiteSpace(word))
            {
                sb.Append(word);
                continue;
            }

            List<string> runs = SplitRuns(word);
            // For example, "Hello世界!" gives the runs "Hello" and "世界!" and is written as
            // <span>Hello</span><span>世界!</span>.
            if (runs.Count > 1)
                foreach (string run in runs)
                    sb.Append("<span>").Append(run).Append("</span>");
            else
                sb.Append(word); // single run, no wrap: spans would add nothing
        }
        return sb.ToString();
    }

    /// <summary>
    /// Splits a whitespace-free word into runs of one script (punctuation,
    /// digits and entities ride along with the neighbouring run). Text with
    /// no recognised script at all comes back as a single run.
    /// </summary>
    private static List<string> SplitRuns(string word)
    {
        var runs = new List<string>();
        var current = new StringBuilder();   // characters of the run being built
        var pending = new StringBuilder();   // punctuation, digits and entities not yet claimed by a run
        // Stays null until the first character with a script. Until then, common characters
        // collect in pending.
        Script? currentScript = null;

        int i = 0;
        while (i < word.Length)
        {
            string glyph;
            Script script;

            // EntityRegex starts with \G, so Match(word, i) succeeds only for an entity that
            // begins exactly at i. A whole entity such as &amp; or &#x4E2D; then counts as one
            // common glyph and is never cut apart, and the character it encodes is not classified.
            Match entity = EntityRegex.Match(word, i);
            if (entity.Success)
            {
                glyph = entity.Value;
                script = Script.Common;
            }
            else
            {
                // ConvertToUtf32 joins a surrogate pair into one code point, so glyph is two chars
                // long for supplementary characters and i moves past both halves. A lone surrogate
                // makes it throw.
                int codePoint = char.ConvertToUtf32(word, i);
                glyph = char.ConvertFromUtf32(codePoint);
                script = GetScript(codePoint);
            }
            i += glyph.Length;

            if (script == Script.Common)
            {
                // Common characters never open a run on their own: they join
                // the run in progress, or wait for the first one.
                (currentScript is null ? pending : current).Append(glyph);
                continue;
            }

            // For example, in "(abc" the "(" waits in pending, then "a" opens the Latin run as
            // "(a".
            if (currentScript is null)
            {
                // Leading common characters join the first run.
                current.Append(pending).Append(glyph);
                pending.Clear();
                currentScript = script;
                continue;
            }

            if (script == currentScript.Value)
            {
                current.Append(glyph);
                continue;
            }

            // A change of script closes the current run. Common characters already appended stay
            // with the earlier run, so "世界!abc" splits into "世界!" and "abc".
            runs.Add(current.ToString());
            current.Clear().Append(glyph);
            currentScript = script;
        }

        // A word with no script characters, such as "123" or "&amp;", comes back as its pending
        // text in a single run, which SegmentText leaves unwrapped.
        runs.Add(currentScript is null ? pending.ToString() : current.ToString());
        return runs;
    }

    /// <summary>
    /// Scans ScriptRanges in order. No two ranges overlap, so the first hit is the only one.
    /// Anything unlisted counts as Common, including ASCII digits, punctuation and scripts the
    /// table lacks, such as Greek.
    /// </summary>
    private static Script GetScript(int codePoint)
    {
        foreach ((Script script, int low, int high) in ScriptRanges)
            if (codePoint >= low && codePoint <= high)
                return script;
        return Script.Common;
    }

    /// <summary>
    /// Arabic layout: removes dir="rtl" from the body, left-aligns tables and
    /// right-aligns the body and table cells, unless their style already sets
    /// text-align.
    /// </summary>
    private static string ApplyArabicLayout(string html)
    {
        // StyledTagRegex needs the tag name right after '<' and then a word boundary, so closing
        // tags, tbody and tr are not touched. Group 1 keeps the original casing in the output.
        return StyledTagRegex.Replace(html, match =>
        {
            string tag = match.Groups[1].Value.ToLowerInvariant();
            string attrs = match.Groups[2].Value;
            if (tag == "body")
                attrs = Regex.Replace(attrs, "\\s+dir\\s*=\\s*\"rtl\"", "", RegexOptions.IgnoreCase);

            string declaration = tag == "table"
                ? "text-align: left;"
                : "text-align: right;";

            // Only the first style=" in the attributes is examined. If there is none, a new
            // attribute is appended, so <table border="1"> becomes <table border="1"
            // style="text-align: left;">.
            int styleStart = attrs.IndexOf("style=\"", StringComparison.OrdinalIgnoreCase);
            if (styleStart < 0)
            {
                attrs += " style=\"" + declaration + "\"";
            }
            else
            {
                // If there is no closing quote, the rest of the attribute text counts as the style
                // value.
                int styleEnd = attrs.IndexOf('"', styleStart + "style=\"".Length);
                string currentStyle = styleEnd >= 0
                    ? attrs[(styleStart + "style=\"".Length)..styleEnd]
                    : attrs[(styleStart + "style=\"".Length)..];
                // The declaration goes at the start of the existing value, so style="color:red"
                // becomes style="text-align: right; color:red". A style that already names
                // text-align is left as it is.
                if (!currentStyle.Contains("text-align", StringComparison.OrdinalIgnoreCase))
                    attrs = attrs.Insert(styleStart + "style=\"".Length, declaration + " ");
            }
            return "<" + match.Groups[1].Value + attrs + ">";
        });
    }

    /// <summary>
    /// The search is ordinal and case-sensitive. With no match the input comes back unchanged, so a
    /// page whose font stack differs even by one space keeps its own fonts.
    /// </summary>
    private static string ReplaceFirst(string text, string oldValue, string newValue)
    {
        int index = text.IndexOf(oldValue, StringComparison.Ordinal);
        return index < 0
            ? text
            : text[..index] + newValue + text[(index + oldValue.Length)..];
    }

    /// <summary>
    /// Keys compare ignoring case. Each value is a complete declaration in the same form as
    /// BaseFontFamily, so it can replace it directly.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageFontFamilies =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["zh-CN"] = "font-family: 'Microsoft YaHei UI', 'Microsoft YaHei', 'Segoe UI', Arial, sans-serif;",
            ["ja"]    = "font-family: 'Yu Gothic UI', 'Microsoft YaHei UI', 'Segoe UI', Arial, sans-serif;",
            ["ko-KR"] = "font-family: 'Malgun Gothic', 'Segoe UI', Arial, sans-serif;",
            ["ar"]    = "font-family: 'Segoe UI', Arial, sans-serif;",
        };

    /// <summary>
    /// The comment alternative comes first and is lazy, so a comment that contains '&gt;' is taken
    /// whole and ends at the first "--&gt;". Singleline lets the comment span lines.
    /// </summary>
    private static readonly Regex TagRegex = new("(<!--.*?-->|<[^>]+>)",
        RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex EntityRegex = new("\\G&#?[A-Za-z0-9]+;", RegexOptions.Compiled);
    /// <summary>
    /// The capture group makes Split also return the whitespace runs as elements.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new("(\\s+)", RegexOptions.Compiled);
    private static readonly Regex StyledTagRegex = new("<(body|table|td)\\b([^>]*)>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Common stands for every code point outside ScriptRanges and never opens a run.
    /// </summary>
    private enum Script { Common, Latin, Cyrillic, Arabic, Hangul, Hiragana, Katakana, Han }

    // Latin-1 Supplement + Latin Extended-A/B + Latin Extended Additional
    // (Vietnamese), and the full-width Latin forms.
    private static readonly (Script Script, int Low, int High)[] ScriptRanges =
    {
        (Script.Latin, 0x0041, 0x005A), (Script.Latin, 0x0061, 0x007A),
        (Script.Latin, 0x00C0, 0x024F), (Script.Latin, 0x1E00, 0x1EFF),
        (Script.Latin, 0xFF21, 0xFF3A), (Script.Latin, 0xFF41, 0xFF5A),
        (Script.Cyrillic, 0x0400, 0x052F),
        (Script.Arabic, 0x0600, 0x06FF), (Script.Arabic, 0x0750, 0x077F),
        (Script.Arabic, 0x08A0, 0x08FF), (Script.Arabic, 0xFB50, 0xFDFF),
        (Script.Arabic, 0xFE70, 0xFEFF),
        (Script.Hangul, 0x1100, 0x11FF), (Script.Hangul, 0x3130, 0x318F),
        (Script.Hangul, 0xA960, 0xA97F), (Script.Hangul, 0xAC00, 0xD7AF),
        (Script.Hiragana, 0x3041, 0x3096), (Script.Hiragana, 0x309D, 0x309F),
        (Script.Katakana, 0x30A1, 0x30FA), (Script.Katakana, 0x30FD, 0x30FF),
        (Script.Katakana, 0x31F0, 0x31FF), (Script.Katakana, 0xFF66, 0xFF9D),
        // Han: CJK radicals, the ideographic iteration mark and number zero,
        // Hangzhou numerals, CJK Unified Ideographs with Extension A,
        // Compatibility Ideographs and the supplementary ideographic planes.
        (Script.Han, 0x2E80, 0x2FDF), (Script.Han, 0x3005, 0x3005),
        (Script.Han, 0x3007, 0x3007), (Script.Han, 0x3021, 0x3029),
        (Script.Han, 0x3400, 0x4DBF), (Script.Han, 0x4E00, 0x9FFF),
        (Script.Han, 0xF900, 0xFAFF), (Script.Han, 0x20000, 0x3FFFF),
    };
}
