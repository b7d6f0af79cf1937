/*
 * Turns one line of note text into an ordered list of inline elements: plain text, hidden text,
 * reminders, bold and underline runs, internal links and external or network links. ParseInlines
 * runs its patterns in a fixed priority order and gathers (start, length, element) spans, most of
 * them checked against spans already claimed. It then sorts the spans by start and fills the gaps
 * between them with text runs. BuildLinkSyntax turns a parsed link element back into bracket
 * syntax. ExtractTabName and StripId are separate helpers for names and labels.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NexJot.Models;

namespace NexJot.Services
{
    public static class NoteParser
    {
        // [+ ... ] special-form: name-based [+note-sub#section-subsect] OR id-based [+#note:sec:sub:child].
        private static readonly Regex RxInternal = new(@"(?<!')\[\+((?:#[A-Za-z0-9]+(?::[A-Za-z0-9]*)*)|(?:[^-#\]\r\n]+))(?:-([^#\]\r\n]+))?(?:#([^-\]\r\n]+)(?:-([^\]\r\n]+))?)?\]", RegexOptions.Compiled);
        internal static readonly Regex RxReminder = new(@"(?<!')\[@(\d{1,2}:\d{2}(?:\s*[aApP][mM])?)(?:\s+(\d{1,2}/\d{1,2}|daily|weekly\s+\w+|monthly\s+\d{1,2}))?\](?!\s*✓)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex RxBoldUnderline = new(@"\*\*__(.+?)__\*\*", RegexOptions.Compiled);
        private static readonly Regex RxUnderlineBold = new(@"__\*\*(.+?)\*\*__", RegexOptions.Compiled);
        /// <summary>
        /// The lazy body makes "**a** and **b**" give two matches rather than one spanning both.
        /// </summary>
        private static readonly Regex RxBold = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);
        private static readonly Regex RxUnderline = new(@"__(.+?)__", RegexOptions.Compiled);
        // Hidden-text span: ⟨...⟩ (secret marking).
        private static readonly Regex RxSecret = new(@"⟨([^⟨⟩\r\n]+?)⟩", RegexOptions.Compiled);
        // Generic [...] link. Excludes special-form: [+...]. Internal-vs-external decided later.
        private static readonly Regex RxLink = new(@"(?<!')\[(?![<+])([^\]\r\n]+)\]", RegexOptions.Compiled);

        /// <summary>
        /// Returns the rest of the first line that starts with "&gt; " or "# " after trimming, so "
        /// # Groceries \r" gives "Groceries"; returns null if no line does.
        /// </summary>
        public static string? ExtractTabName(string content)
        {
            foreach (var line in content.Split('\n'))
            {
                var t = line.TrimEnd('\r').Trim();
                if (t.StartsWith("> ")) return t[2..].Trim();
                if (t.StartsWith("# ")) return t[2..].Trim();
            }
            return null;
        }

        public static List<InlineElement> ParseInlines(string text)
        {
            // Start and Len are offsets into text; each span later replaces that exact slice.
            var spans = new List<(int Start, int Len, InlineElement El)>();

            // Hidden text is claimed first and is never checked for overlap, so a reminder or
            // styled run starting inside it is not added.
            foreach (Match m in RxSecret.Matches(text))
                spans.Add((m.Index, m.Length, new InlineElement { Type = InlineType.Secret, Text = m.Groups[1].Value }));

            foreach (Match m in RxReminder.Matches(text))
                if (!spans.Any(s => m.Index >= s.Start && m.Index < s.Start + s.Len))
                    spans.Add((m.Index, m.Length, new InlineElement
                    {
                        Type = InlineType.Reminder,
                        Text = m.Value
                    }));

            // Combined bold-underline is claimed before the plain forms; in "**__x__**" the later
            // bold match at 0 and underline match at 2 both start inside this span and are
            // skipped.
            foreach (Match m in RxBoldUnderline.Matches(text))
                spans.Add((m.Index, m.Length, new InlineElement { Type = InlineType.BoldUnderline, Text = m.Groups[1].Value }));
            foreach (Match m in RxUnderlineBold.Matches(text))
                if (!spans.Any(s => m.Index >= s.Start && m.Index < s.Start + s.Len))
                    spans.Add((m.Index, m.Length, new InlineElement { Type = InlineType.BoldUnderline, Text = m.Groups[1].Value }));
            // The overlap check only tests where a match starts; a match that starts before a
            // claimed span but runs into it is still added and left to the interleave loop.
            foreach (Match m in RxBold.Matches(text))
                if (!spans.Any(s => m.Index >= s.Start && m.Index < s.Start + s.Len))
                    spans.Add((m.Index, m.Length, new InlineElement { Type = InlineType.Bold, Text = m.Groups[1].Value }));
            foreach (Match m in RxUnderline.Matches(text))
                if (!spans.Any(s => m.Index >= s.Start && m.Index < s.Start + s.Len))
                    spans.Add((m.Index, m.Length, new InlineElement { Type = InlineType.Underline, Text = m.Groups[1].Value }));

            // 1. Special-form [+...] — internal link (name-based or id-based).
            foreach (Match m in RxInternal.Matches(text))
            {
                var raw = m.Groups[1].Value.Trim();
                // ID-based form is [+#ID(:...)]; everything else is name-form.
                if (raw.StartsWith("#"))
                {
                    // note id, then optional section, subsection and child ids
                    var parts = raw[1..].Split(':').Where(s => !string.IsNullOrEmpty(s)).ToArray();
                    var noteId = parts.Length > 0 ? parts[0] : "";
                    // The id form stores section, subsection and child ids in AnchorSubRoot,
                    // AnchorSection and AnchorSubsect, the same three fields the name form fills
                    // from its own groups.
                    var secId = parts.Length > 1 ? parts[1] : null;
                    var subId = parts.Length > 2 ? parts[2] : null;
                    var childId = parts.Length > 3 ? parts[3] : null;
                    // Unlike the name form, Text keeps the raw id syntax rather than a readable
                    // path.
                    spans.Add((m.Index, m.Length, new InlineElement
                    {
                        Type = InlineType.InternalLink,
                        Text = "[+#" + raw[1..] + "]",
                        Target = noteId,
                        AnchorSubRoot = secId,
                        AnchorSection = subId,
                        AnchorSubsect = childId,
                        IsIdBased = true,
                    }));
                }
                else
                {
                    // For "[+Plans-Q1#Goals-Week 2]" this gives target "Plans", subRoot "Q1",
                    // section "Goals", subsect "Week 2", shown as "Plans › Q1 › Goals › Week 2".
                    var target = raw;
                    var subRoot = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
                    var section = m.Groups[3].Success ? m.Groups[3].Value.Trim() : null;
                    var subsect = m.Groups[4].Success ? m.Groups[4].Value.Trim() : null;

                    // Blank groups become null so BuildLinkSyntax writes no empty "-" or "#" part
                    // for them.
                    if (string.IsNullOrEmpty(subRoot)) subRoot = null;
                    if (string.IsNullOrEmpty(section)) section = null;
                    if (string.IsNullOrEmpty(subsect)) subsect = null;

                    var display = target;
                    if (subRoot != null) display += " › " + subRoot;
                    if (section != null) display += " › " + section;
                    if (subsect != null) display += " › " + subsect;

                    spans.Add((m.Index, m.Length, new InlineElement
                    {
                        Type = InlineType.InternalLink,
                        Text = display,
                        Target = target,
                        AnchorSubRoot = subRoot,
                        AnchorSection = section,
                        AnchorSubsect = subsect,
                        IsIdBased = false,
                    }));
                }
            }

            // 2. Generic [...] — decide internal vs external by destination shape.
            foreach (Match m in RxLink.Matches(text))
            {
                // A generic bracket whose start lies inside an already claimed span, such as one
                // inside bold text, is not added.
                if (!spans.Any(s => m.Index >= s.Start && m.Index < s.Start + s.Len))
                    spans.Add((m.Index, m.Length, ClassifyLink(m.Groups[1].Value)));
            }

            // Sort and interleave runs
            spans.Sort((a, b) => a.Start.CompareTo(b.Start));
            // pos marks the end of the last span that was emitted.
            var result = new List<InlineElement>();
            int pos = 0;
            foreach (var (s, len, el) in spans)
            {
                // This span overlaps one already emitted and is dropped; for spans with equal
                // starts, sort order decides which one is kept.
                if (s < pos) continue;
                // For "a **b** c", the bold span (2,5) yields "a ", then Bold "b", then " c" from
                // the tail step below.
                if (s > pos) result.Add(new InlineElement { Type = InlineType.Text, Text = StripEscapes(text.Substring(pos, s - pos)) });
                result.Add(el);
                pos = s + len;
            }
            if (pos < text.Length) result.Add(new InlineElement { Type = InlineType.Text, Text = StripEscapes(text[pos..]) });
            return result;
        }

        // Strip the ' escape marker placed before a [ in plain text runs.
        private static string StripEscapes(string s)
        {
            if (string.IsNullOrEmpty(s) || !s.Contains('\'')) return s;
            // Removes a ' only when it sits directly before "[", so "'[not a link]" shows as "[not
            // a link]" and other apostrophes stay.
            return Regex.Replace(s, @"'(?=\[)", "");
        }

        // Classify the raw [...] body as internal-note-ref or external URL/path.
        private static InlineElement ClassifyLink(string raw)
        {
            var target = raw.Trim();
            // Network path: starts with \\ or a drive letter followed by ':'
            if (target.StartsWith(@"\\") || (target.Length >= 2 && target[1] == ':' && char.IsLetter(target[0])))
                return new InlineElement { Type = InlineType.NetworkLink, Text = target, Target = target };

            // URL: http(s):// or www. or bare domain — treat as external. Everything else → internal note ref.
            if (target.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
                || target.StartsWith("www.", System.StringComparison.OrdinalIgnoreCase)
                || LooksDomain(target))
            {
                var href = Regex.IsMatch(target, "^https?://", RegexOptions.IgnoreCase) ? target : "https://" + target;
                return new InlineElement { Type = InlineType.ExternalLink, Text = target, Target = href };
            }

            // Any other body, such as "[Shopping]", is taken as a name-based note reference with
            // no anchors.
            return new InlineElement { Type = InlineType.InternalLink, Text = target, Target = target };
        }

        /// <summary>
        /// "example.co" passes, but "my notes.com" fails because of the space.
        /// </summary>
        private static bool LooksDomain(string s)
        {
            // Dotted name without spaces ending in a common TLD-ish suffix
            return new[] { ".com", ".net", ".org", ".io", ".co", ".gov", ".edu", ".uk", ".ca", ".au" }
                .Any(t => s.EndsWith(t, System.StringComparison.OrdinalIgnoreCase)) && !s.Contains(' ') && s.Contains('.');
        }

        /// <summary>
        /// Strip a trailing {#XXX} ID token from an entity's display name so it does not
        /// surface in user-facing labels.
        /// </summary>
        internal static string? StripId(string? name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Only a trailing token is removed: "Goals {#a1B2}" gives "Goals", while "Goals
            // {#a1B2} x" is returned unchanged.
            var m = Regex.Match(name, @"\s*\{#[A-Za-z0-9]+\}\s*$");
            if (!m.Success) return name;
            return name.Substring(0, m.Index).TrimEnd();
        }

        /// <summary>
        /// Reconstruct the raw [...] link syntax from an InlineElement.
        /// Used for re-serialization after user edits.
        /// </summary>
        public static string BuildLinkSyntax(InlineElement el)
        {
            if (el.Type != InlineType.InternalLink)
                return "[" + el.Text + "]"; // generic or external — display as-is
            if (el.IsIdBased)
            {
                // [+#note:sec:sub:child] — reconstruct from target parts (note + opt sec/sub/child ids)
                var parts = new List<string> { el.Target ?? "" };
                // Empty anchors are skipped, as parsing dropped empty segments, so "[+#ab::cd]" is
                // written back as "[+#ab:cd]".
                if (!string.IsNullOrEmpty(el.AnchorSubRoot)) parts.Add(el.AnchorSubRoot);
                if (!string.IsNullOrEmpty(el.AnchorSection)) parts.Add(el.AnchorSection);
                if (!string.IsNullOrEmpty(el.AnchorSubsect)) parts.Add(el.AnchorSubsect);
                return "[+#" + string.Join(":", parts) + "]";
            }
            // Built from Target and anchors rather than Text, whose parts are joined with " › "; a
            // plain "[Shopping]" reference has no anchors and is written back as "[+Shopping]".
            var sb = "[+" + el.Target;
            if (el.AnchorSubRoot != null) sb += "-" + el.AnchorSubRoot;
            if (el.AnchorSection != null) sb += "#" + el.AnchorSection;
            if (el.AnchorSubsect != null) sb += "-" + el.AnchorSubsect;
            sb += "]";
            return sb;
        }
    }
}
