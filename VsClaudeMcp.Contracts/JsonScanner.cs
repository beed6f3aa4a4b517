using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VsClaudeMcp.Contracts
{
    /// <summary>
    /// Reads the top-level members of a JSON object as raw JSON text (a string keeps its quotes,
    /// an array or object its brackets), and decodes single values on demand. The whole text is
    /// checked: anything that is not one well-formed JSON object throws FormatException.
    /// </summary>
    public static class JsonScanner
    {
        public static Dictionary<string, string> ReadObject(string json)
        {
            if (json == null) throw new FormatException("No JSON text.");
            var members = new Dictionary<string, string>(StringComparer.Ordinal);
            int i = 0;
            SkipSpace(json, ref i);
            Expect(json, ref i, '{');
            SkipSpace(json, ref i);
            if (Peek(json, i) == '}')
                i++;
            else
            {
                while (true)
                {
                    SkipSpace(json, ref i);
                    int keyStart = i;
                    SkipString(json, ref i);
                    string key = Decode(json.Substring(keyStart, i - keyStart));
                    SkipSpace(json, ref i);
                    Expect(json, ref i, ':');
                    SkipSpace(json, ref i);
                    int valueStart = i;
                    SkipValue(json, ref i);
                    // A repeated name keeps its last value.
                    members[key] = json.Substring(valueStart, i - valueStart);
                    SkipSpace(json, ref i);
                    char c = Peek(json, i);
                    i++;
                    if (c == '}') break;
                    if (c != ',') throw Bad(json, i - 1, "',' or '}'");
                }
            }
            SkipSpace(json, ref i);
            if (i < json.Length) throw Bad(json, i, "the end of the text");
            return members;
        }

        /// <summary>A member as a string: a JSON string decoded, null for JSON null or an absent member, any other value as its raw text.</summary>
        public static string Get(Dictionary<string, string> d, string key) => AsString(GetRaw(d, key));

        /// <summary>A member's raw JSON text (<c>true</c>, <c>"a"</c>, <c>[1,2]</c>), or null when absent.</summary>
        public static string GetRaw(Dictionary<string, string> d, string key) =>
            d != null && key != null && d.TryGetValue(key, out var raw) ? raw : null;

        public static int GetInt(Dictionary<string, string> d, string key, int fallback) => AsInt(GetRaw(d, key), fallback);

        /// <summary>Null for JSON null (or no value); a JSON string decoded; anything else as it stands.</summary>
        public static string AsString(string raw)
        {
            if (raw == null) return null;
            string t = raw.Trim();
            if (t == "null") return null;
            return t.Length > 0 && t[0] == '"' ? Decode(t) : t;
        }

        /// <summary>An integer, written as a number or as a string holding one; else the fallback.</summary>
        public static int AsInt(string raw, int fallback)
        {
            string s;
            try { s = AsString(raw); }
            catch (FormatException) { return fallback; }
            return s != null && int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)
                ? value
                : fallback;
        }

        private static void SkipValue(string s, ref int i)
        {
            char c = Peek(s, i);
            switch (c)
            {
                case '"': SkipString(s, ref i); return;
                case '{': SkipContainer(s, ref i, '}', true); return;
                case '[': SkipContainer(s, ref i, ']', false); return;
                case 't': SkipWord(s, ref i, "true"); return;
                case 'f': SkipWord(s, ref i, "false"); return;
                case 'n': SkipWord(s, ref i, "null"); return;
                default:
                    if (c == '-' || (c >= '0' && c <= '9')) { SkipNumber(s, ref i); return; }
                    throw Bad(s, i, "a value");
            }
        }

        private static void SkipContainer(string s, ref int i, char close, bool named)
        {
            i++;
            SkipSpace(s, ref i);
            if (Peek(s, i) == close) { i++; return; }
            while (true)
            {
                SkipSpace(s, ref i);
                if (named)
                {
                    SkipString(s, ref i);
                    SkipSpace(s, ref i);
                    Expect(s, ref i, ':');
                    SkipSpace(s, ref i);
                }
                SkipValue(s, ref i);
                SkipSpace(s, ref i);
                char c = Peek(s, i);
                i++;
                if (c == close) return;
                if (c != ',') throw Bad(s, i - 1, "',' or '" + close + "'");
            }
        }

        private static void SkipString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            while (true)
            {
                if (i >= s.Length) throw Bad(s, i, "the end of a string");
                char c = s[i++];
                if (c == '"') return;
                if (c != '\\') continue;
                char e = Peek(s, i);
                i++;
                if (e == 'u')
                {
                    for (int k = 0; k < 4; k++, i++)
                        if (!IsHex(Peek(s, i))) throw Bad(s, i, "a hex digit");
                }
                else if ("\"\\/bfnrt".IndexOf(e) < 0)
                    throw Bad(s, i - 1, "a valid escape");
            }
        }

        private static void SkipNumber(string s, ref int i)
        {
            int start = i;
            if (Peek(s, i) == '-') i++;
            if (!SkipDigits(s, ref i)) throw Bad(s, i, "a digit");
            if (Peek(s, i) == '.')
            {
                i++;
                if (!SkipDigits(s, ref i)) throw Bad(s, i, "a digit");
            }
            if (Peek(s, i) == 'e' || Peek(s, i) == 'E')
            {
                i++;
                if (Peek(s, i) == '+' || Peek(s, i) == '-') i++;
                if (!SkipDigits(s, ref i)) throw Bad(s, i, "a digit");
            }
            if (i == start) throw Bad(s, i, "a number");
        }

        private static bool SkipDigits(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            return i > start;
        }

        private static void SkipWord(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw Bad(s, i, word);
            i += word.Length;
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (Peek(s, i) != c) throw Bad(s, i, "'" + c + "'");
            i++;
        }

        // The end of the text reads as '\0', which nothing accepts.
        private static char Peek(string s, int i) => i < s.Length ? s[i] : '\0';

        private static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

        private static FormatException Bad(string s, int i, string wanted) =>
            new FormatException(i >= s.Length
                ? "Malformed JSON: the text ended where " + wanted + " was expected."
                : "Malformed JSON at position " + i + ": expected " + wanted + ".");

        /// <summary>Decodes one quoted JSON string, escapes and all.</summary>
        private static string Decode(string quoted)
        {
            int i = 0;
            SkipString(quoted, ref i);
            if (i != quoted.Length) throw Bad(quoted, i, "the end of the string");
            var sb = new StringBuilder(quoted.Length);
            for (int k = 1; k < quoted.Length - 1; k++)
            {
                char c = quoted[k];
                if (c != '\\') { sb.Append(c); continue; }
                char e = quoted[++k];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        sb.Append((char)int.Parse(quoted.Substring(k + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        k += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }
    }
}
