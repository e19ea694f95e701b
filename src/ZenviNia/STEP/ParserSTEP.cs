/*
 * Reads and writes the value syntax of STEP exchange files. The ToString helpers encode links,
 * reals, booleans and strings, with $ for absent values. The Strip helpers each read one
 * comma-separated field from a record's text and move a shared position forward, so a caller
 * strips fields in the record's order, each call starting where the last one stopped. The Parse
 * helpers turn a single field back into a value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZenviNia.Ifc;

namespace ZenviNia.STEP
{
    /// <summary>
    /// List types named after the STEP aggregate kinds; they add only constructors to
    /// List&lt;T&gt;.
    /// </summary>
    [Serializable]
    public class SET<T> : List<T>
    {
        public SET() : base() { }
        public SET(IEnumerable<T> items) : base(items) { }
    }
    [Serializable]
    public class LIST<T> : List<T>
    {
        public LIST() : base() { }
        public LIST(IEnumerable<T> items) : base(items) { }
    }

    public static class ParserSTEP
    {
        /// <summary>
        /// A null reference becomes $; otherwise the result is the entity's step id after #, for
        /// example #42.
        /// </summary>
        public static string LinkToString(BaseClassIfc o) { return o == null ? "$" : "#" + o.StepId; }
        /// <summary>
        /// Null entries are dropped rather than written as $, so links 1, null and 3 give (#1,#3).
        /// </summary>
        public static string ListLinksToString(IEnumerable<BaseClassIfc> links)
        {
            return "(" + string.Join(",", links.Where(x => x != null).Select(x => "#" + x.StepId)) + ")";
        }
        /// <summary>
        /// The round-trip format keeps every bit, and a point is added where missing, before any
        /// exponent: 3 gives 3. and 1E-05 gives 1.E-05.
        /// </summary>
        public static string DoubleToString(double d)
        {
            string s = d.ToString("R", CultureInfo.InvariantCulture);
            int e = s.IndexOfAny(new char[] { 'E', 'e' });
            if (s.IndexOf('.') < 0)
                s = e < 0 ? s + "." : s.Substring(0, e) + "." + s.Substring(e);
            return s.Replace('e', 'E');
        }
        /// <summary>
        /// NaN marks an optional real as absent, matching ParseDouble, which returns NaN for $.
        /// </summary>
        public static string DoubleOptionalToString(double d) { return double.IsNaN(d) ? "$" : DoubleToString(d); }
        public static string BoolToString(bool b) { return b ? ".T." : ".F."; }
        /// <summary>
        /// Null, empty and the literal $ are all written as $, which ParseString reads back as
        /// null.
        /// </summary>
        public static string StringToString(string str)
        {
            if (string.IsNullOrEmpty(str) || str == "$")
                return "$";
            StringBuilder sb = new StringBuilder("'");
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                // Quotes and backslashes are doubled so that ParseString can tell them apart from
                // the closing quote and from escape sequences.
                if (c == '\'')
                    sb.Append("''");
                else if (c == '\\')
                    sb.Append("\\\\");
                else if (c >= 32 && c < 127)
                    sb.Append(c);
                else
                {
                    // A run of characters outside printable ASCII becomes one \X2\ block with four
                    // hex digits per character, so é gives \X2\00E9\X0\.
                    sb.Append("\\X2\\");
                    for (; i < str.Length && (str[i] < 32 || str[i] >= 127); i++)
                        sb.Append(((int)str[i]).ToString("X4"));
                    sb.Append("\\X0\\");
                    // The inner loop stopped on the first printable character; stepping back lets
                    // the outer loop's increment land on that character instead of skipping it.
                    i--;
                }
            }
            return sb.Append("'").ToString();
        }

        /// <summary>
        /// Returns the next top-level field from pos and moves pos past its comma.
        /// </summary>
        public static string StripField(string str, ref int pos, int len)
        {
            // Quotes toggle a flag so commas and parentheses inside strings are ignored, and a
            // doubled quote toggles twice and stays inside. Example: from #5,(1.,2.),'a,b' three
            // calls give #5, then (1.,2.), then 'a,b'.
            while (pos < len && char.IsWhiteSpace(str[pos]))
                pos++;
            int start = pos, depth = 0;
            bool quoted = false;
            for (; pos < len; pos++)
            {
                char c = str[pos];
                if (c == '\'')
                    quoted = !quoted;
                else if (quoted)
                    continue;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == ',' && depth == 0)
                    break;
            }
            string field = str.Substring(start, pos - start).Trim();
            // Only a comma that was found is skipped; at the end pos stays at len, which ends a
            // caller's while (pos < len) loop.
            if (pos < len)
                pos++;
            return field;
        }
        public static int StripLink(string str, ref int pos, int len) { return ParseLink(StripField(str, ref pos, len)); }
        public static double StripDouble(string str, ref int pos, int len) { return ParseDouble(StripField(str, ref pos, len)); }
        /// <summary>
        /// A field that is not an integer, such as $, yields 0.
        /// </summary>
        public static int StripInt(string str, ref int pos, int len)
        {
            int result;
            return int.TryParse(StripField(str, ref pos, len), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }
        /// <summary>
        /// The comparison ignores case; every other value, including $ and .U., reads as false.
        /// </summary>
        public static bool StripBool(string str, ref int pos, int len) { return string.Compare(StripField(str, ref pos, len), ".T.", true) == 0; }
        public static string StripString(string str, ref int pos, int len) { return ParseString(StripField(str, ref pos, len)); }
        /// <summary>
        /// The enumeration value without its dots, or "" for $.
        /// </summary>
        public static string StripEnum(string str, ref int pos, int len) { return StripField(str, ref pos, len).Replace(".", ""); }
        public static List<int> StripListLink(string str, ref int pos, int len) { return SplitListLinks(StripField(str, ref pos, len)); }

        /// <summary>
        /// Collects every # followed by digits anywhere in the text, ignoring nesting, so
        /// (#1,(#2,#3)) gives 1, 2, 3; a # without digits is skipped.
        /// </summary>
        public static List<int> SplitListLinks(string str)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] != '#')
                    continue;
                int start = ++i;
                while (i < str.Length && char.IsDigit(str[i]))
                    i++;
                if (i > start)
                    result.Add(int.Parse(str.Substring(start, i - start), CultureInfo.InvariantCulture));
            }
            return result;
        }
        /// <summary>
        /// The top-level items of a parenthesised list field.
        /// </summary>
        public static List<string> SplitList(string field)
        {
            List<string> result = new List<string>();
            field = field.Trim();
            // Anything that does not start with (, such as $, gives an empty list; the last
            // character is taken as the closing parenthesis.
            if (field.Length < 2 || field[0] != '(')
                return result;
            string inner = field.Substring(1, field.Length - 2);
            int pos = 0, len = inner.Length;
            // Example: (#1,'x',(2,3)) gives #1, 'x' and (2,3), while () gives no items.
            while (pos < len)
                result.Add(StripField(inner, ref pos, len));
            return result;
        }
        public static int ParseLink(string field)
        {
            field = field.Trim();
            int result;
            // 0 stands for no link, the result for $ or any other field without a #number.
            if (field.StartsWith("#") && int.TryParse(field.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return result;
            return 0;
        }
        public static double ParseDouble(string field)
        {
            double result;
            field = field.Trim();
            // A typed value keeps only its argument, so IFCLENGTHMEASURE(2.5) reads as 2.5; a
            // field that cannot be parsed, $ included, gives NaN.
            int open = field.IndexOf('(');
            if (open >= 0)
                field = field.Substring(open + 1).TrimEnd(')');
            return double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : double.NaN;
        }
        public static string ParseString(string field)
        {
            field = field.Trim();
            // An unquoted field such as $ gives null; otherwise the first and last characters are
            // dropped as the quotes.
            if (field.Length < 2 || field[0] != '\'')
                return null;
            string s = field.Substring(1, field.Length - 2);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    sb.Append('\'');
                    i++;
                }
                else if (c == '\\' && i + 1 < s.Length)
                {
                    if (s[i + 1] == '\\')
                    {
                        sb.Append('\\');
                        i++;
                    }
                    else if (string.CompareOrdinal(s, i, "\\X2\\", 0, 4) == 0 || string.CompareOrdinal(s, i, "\\X4\\", 0, 4) == 0)
                    {
                        // A \X2\ block holds four hex digits per UTF-16 unit and a \X4\ block
                        // eight per code point; a block without \X0\ runs to the end of the text.
                        int digits = s[i + 2] == '2' ? 4 : 8;
                        int end = s.IndexOf("\\X0\\", i + 4, StringComparison.Ordinal);
                        if (end < 0)
                            end = s.Length;
                        for (int j = i + 4; j + digits <= end; j += digits)
                        {
                            int code = int.Parse(s.Substring(j, digits), NumberStyles.HexNumber);
                            sb.Append(digits == 4 ? ((char)code).ToString() : char.ConvertFromUtf32(code));
                        }
                        // This puts i on the last character of \X0\, so the loop's increment moves
                        // past it.
                        i = end + 3;
                    }
                    else if (string.CompareOrdinal(s, i, "\\X\\", 0, 3) == 0 && i + 4 < s.Length)
                    {
                        // \X\ followed by two hex digits gives one character, and i ends on the
                        // second digit.
                        sb.Append((char)int.Parse(s.Substring(i + 3, 2), NumberStyles.HexNumber));
                        i += 4;
                    }
                    else if (string.CompareOrdinal(s, i, "\\S\\", 0, 3) == 0 && i + 3 < s.Length)
                    {
                        // \S\ adds 128 to the next character, so \S\a gives the character with
                        // code 225.
                        sb.Append((char)(s[i + 3] + 128));
                        i += 3;
                    }
                    else
                        sb.Append(c);
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
