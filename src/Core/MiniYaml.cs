/*
 * Parses a small YAML subset into nested string-keyed dictionaries whose leaves are strings,
 * string lists or null. Parse cleans every raw line into a Line record and then hands the whole
 * list to ParseMap. ParseMap, ParseList and ParseFlowList all advance one shared cursor passed by
 * ref. Each parser stops at the first line it does not own, and its caller resumes from that line.
 * Any structural error throws YamlException carrying the 1-based source line.
 */
using System;
using System.Collections.Generic;

namespace BelviNo.Core
{
    /// <summary>Dependency-free YAML subset parser: 2-space indented map, '- ' list items,
    /// flow lists [a, b], # comments. No anchors/references for the pull-rules schema.</summary>
    public static class MiniYaml
    {
        /// <summary>
        /// The message is prefixed with the 1-based source line number so a failure points at the
        /// offending line.
        /// </summary>
        public sealed class YamlException : Exception
        {
            public YamlException(int line, string msg)
                : base("line " + line + ": " + msg)
            {
            }
        }

        /// <summary>
        /// Holds one content line with comments stripped and whitespace trimmed. Indent is the
        /// count of leading spaces, and Number is the line's 1-based position in the input.
        /// </summary>
        private readonly struct Line
        {
            public readonly int Indent;
            public readonly string Text;
            public readonly int Number;
            public Line(int indent, string text, int number)
            {
                Indent = indent;
                Text = text;
                Number = number;
            }

            /// <summary>
            /// A bare "-" or "- x" counts as a list item. "-x" does not, so it is treated as a key
            /// line instead.
            /// </summary>
            public bool IsListItem => Text == "-" || Text.StartsWith("- ");
        }

        public static Dictionary<string, object> Parse(string text)
        {
            var lines = new List<Line>();
            // Lone CR and CRLF both become LF, so line numbers stay correct for any line-ending
            // style.
            var raw = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < raw.Length; i++)
            {
                var s = raw[i];
                if (i == 0 && s.Length > 0 && s[0] == '\uFEFF') s = s.Substring(1);
                s = StripComment(s);
                // Blank and comment-only lines are dropped, so they never end a block or affect
                // indentation. The surviving lines keep their original numbers for error messages.
                if (s.Trim().Length == 0) continue;
                int indent = 0;
                while (indent < s.Length && (s[indent] == ' ' || s[indent] == '\t'))
                {
                    // A tab anywhere inside the leading whitespace throws, rather than being
                    // counted as indentation.
                    if (s[indent] == '\t') { throw new YamlException(i + 1, "tabs are not allowed for indentation"); }
                    indent++;
                }
                lines.Add(new Line(indent, s.Trim(), i + 1));
            }
            int pos = 0;
            var root = new Dictionary<string, object>(StringComparer.Ordinal);
            if (lines.Count == 0) return root;
            // The root indent comes from the first content line, so a document indented uniformly
            // still parses.
            root = ParseMap(lines, ref pos, lines[0].Indent);
            // ParseMap returns at a line indented less than the first one. If any lines remain,
            // the document dedented past its root, for example a first line at indent 2 and a
            // later line at indent 0.
            if (pos < lines.Count) throw new YamlException(lines[pos].Number, "unexpected indentation");
            return root;
        }

        private static Dictionary<string, object> ParseMap(List<Line> lines, ref int i, int indent)
        {
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            while (i < lines.Count)
            {
                var ln = lines[i];
                // A dedent ends this map and leaves the cursor on that line for the enclosing
                // parser.
                if (ln.Indent < indent) break;
                if (ln.Indent > indent) throw new YamlException(ln.Number, "unexpected indentation");
                if (ln.IsListItem) throw new YamlException(ln.Number, "list item without a parent key");
                int colon = FindKeyColon(ln.Text);
                if (colon < 0) throw new YamlException(ln.Number, "expected 'key:' but got '" + ln.Text + "'");
                var key = Unquote(ln.Text.Substring(0, colon).Trim());
                var inline = ln.Text.Substring(colon + 1).Trim();
                i++;
                if (inline.Length > 0)
                {
                    // An inline value is either a flow list or a plain scalar. Inline maps are not
                    // recognized, so "a: {b: c}" yields the string "{b: c}".
                    map[key] = inline.StartsWith("[")
                        ? ParseFlowList(inline, ln.Number)
                        : (object)Unquote(inline);
                    continue;
                }
                // A key on the last content line with nothing after its colon gets a null value.
                if (i >= lines.Count)
                {
                    map[key] = null;
                    break;
                }
                var next = lines[i];
                // List items may sit at the key's own indent. For example, "exclude:" followed by
                // "- Wood" at the same column still yields a list for exclude.
                if (next.IsListItem && next.Indent >= indent)
                {
                    map[key] = ParseList(lines, ref i, next.Indent);
                }
                else if (next.Indent > indent)
                {
                    map[key] = ParseMap(lines, ref i, next.Indent);
                }
                else
                {
                    // The next line is not deeper, so this key has an empty value and is stored as
                    // null.
                    map[key] = null;
                }
            }
            return map;
        }

        private static List<string> ParseList(List<Line> lines, ref int i, int indent)
        {
            var list = new List<string>();
            // The list ends at the first line that is not an item at exactly this indent. If that
            // line is indented deeper than the enclosing map, ParseMap then rejects it.
            while (i < lines.Count && lines[i].Indent == indent && lines[i].IsListItem)
            {
                // A bare "-" produces an empty item, and the length check below drops empty items.
                var t = lines[i].Text.Length > 1 ? lines[i].Text.Substring(1).Trim() : string.Empty;
                var item = Unquote(t);
                if (item.Length > 0) list.Add(item);
                i++;
            }
            return list;
        }

        private static List<string> ParseFlowList(string s, int line)
        {
            // Everything after the last ']' is ignored. Empty entries are dropped, so "[a, , b]"
            // gives a and b.
            int close = s.LastIndexOf(']');
            if (close < 0) throw new YamlException(line, "unterminated flow list");
            var inner = s.Substring(1, close - 1);
            var list = new List<string>();
            foreach (var part in inner.Split(','))
            {
                var v = Unquote(part.Trim());
                if (v.Length > 0) list.Add(v);
            }
            return list;
        }

        /// <summary>Index of the first ':' that terminates a key (end of line or followed by space),
        /// skipping quoted sections.</summary>
        private static int FindKeyColon(string s)
        {
            bool inQuote = false;
            char q = '\0';
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (inQuote)
                {
                    if (c == q) inQuote = false;
                    continue;
                }
                if (c == '"' || c == '\'') { inQuote = true; q = c; continue; }
                // A colon counts only at the end of the line or when followed by a space. So
                // "Wood:Stone" has no key colon and makes ParseMap throw.
                if (c == ':' && (i == s.Length - 1 || s[i + 1] == ' ')) return i;
            }
            return -1;
        }

        private static string StripComment(string line)
        {
            bool inQuote = false;
            char q = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuote)
                {
                    if (c == q) inQuote = false;
                    continue;
                }
                if (c == '"' || c == '\'') { inQuote = true; q = c; continue; }
                // '#' starts a comment only at line start or after whitespace, so "Item#2" keeps
                // its '#'. A '#' inside quotes is also skipped.
                if (c == '#' && (i == 0 || line[i - 1] == ' ' || line[i - 1] == '\t'))
                    return line.Substring(0, i).TrimEnd();
            }
            return line.TrimEnd();
        }

        private static string Unquote(string s)
        {
            // Only one pair of matching outer quotes is removed, and no escape sequences are
            // processed.
            if (s.Length >= 2 && ((s[0] == '"' && s[s.Length - 1] == '"') || (s[0] == '\'' && s[s.Length - 1] == '\'')))
                return s.Substring(1, s.Length - 2);
            return s;
        }
    }
}
