/*
 * Extension helpers for text handling. They cover template-based parsing through generated
 * regexes, command-line splitting that honours double quotes, stripping "//" comments outside
 * quoted text, formatting collections and booleans as text, finding delimiter characters while
 * skipping bracketed sections, and converting between hex, binary and numeric values through
 * reflection. SplitCommandLine builds on Split and TrimMatchingQuotes.
 * FileReadAllLinesRemoveComments and TestTrim both rely on TrimCommentsAndWhiteSpaces. The Arr,
 * List and Enumerable wrappers all funnel into one EnumerableToString overload. The hex and binary
 * converters route through HexTo and BinStringTo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using static System.Globalization.NumberStyles;
using static System.Environment;
using static System.Convert;
using static System.Char;

namespace OBDEREN.Common.Utils {
    /// <summary>
    ///     HexToByteArray, BytesToHex, HexStringToLong convert only hex strings into bytes or
    ///     long. HexTo('0xFF', typeof(uint)) converts everything
    /// </summary>
    public static class StringExtension {
        /// <summary>
        /// Quote characters that SurroundedByQuotationMarks tries, in this order.
        /// </summary>
        public static char[] QuotationMarks = {'"', '\''};
        /// <summary>
        /// Marker at which TrimCommentsAndWhiteSpaces cuts, and which ToMultiLineComment swaps for
        /// its commentId.
        /// </summary>
        public const string LineCommentMark = "//";

        /// <summary>
        /// Turns a format template into an anchored regex where each {n} placeholder becomes a lazy
        /// capture group. For example, "a.{0}" becomes "^a\.(.*?)$". The escape set leaves out
        /// braces, so placeholders survive until the second replace. Square brackets are not
        /// escaped either.
        /// </summary>
        public static Regex ParseGetRegexPattern(this string template) {
            // Escape any regex special characters
            template = Regex.Replace(template, @"[\\\^\$\.\|\?\*\+\(\)]",
                x => @"\" + x.Value);

            // 1. Replace \{[0-9]+\} with (.*?)
            // 2. Mark beginning and end of line
            return new Regex("^" + Regex.Replace(template, @"\{[0-9]+\}", "(.*?)") + "$");
        }

        /// <summary>
        /// Collects the captured group values in placeholder order. Group 0, which is the whole
        /// match, is skipped.
        /// </summary>
        public static List<string> ParseFromFormatRegEx(this string str, Regex regexPattern) {
            var m = regexPattern.Match(str);
            var list = new List<string>();
            for (var i = 1; i < m.Groups.Count; i++) list.Add(m.Groups[i].Value);
            return list;
        }

        /// <summary>
        /// Same as ParseFromFormatRegEx, but the regex is rebuilt from the template on every call.
        /// For example, "x=5".ParseFromFormat("x={0}") gives ["5"].
        /// </summary>
        public static List<string> ParseFromFormat(this string str, string template) {
            var regexPattern = ParseGetRegexPattern(template);
            var m = regexPattern.Match(str);
            var list = new List<string>();
            for (var i = 1; i < m.Groups.Count; i++) list.Add(m.Groups[i].Value);
            return list;
        }

        /// <summary>
        /// A "UL" suffix is removed in any letter case. Otherwise, when HasValidNumericEnd returns
        /// false, the last character is dropped whatever it is.
        /// </summary>
        public static string RemoveIntegralSuffixes(this string s) {
            if (s.EndsWith("UL", StringComparison.OrdinalIgnoreCase))
                return s.Substring(0, s.Length - 2);
            if (s.HasValidNumericEnd())
                return s;
            return s.Substring(0, s.Length - 1);
        }

        /// <summary>
        /// Splits the text into non-empty lines and prefixes each with the comment marker and a
        /// space. With leadingNewLines the newline comes before each line, otherwise after it. For
        /// example, "a\nb" with "#" gives "# a", newline, "# b", newline.
        /// </summary>
        public static string ToMultiLineComment(this string descr, string commentId = LineCommentMark, bool leadingNewLines = false) {
            string[] lines = descr.Split(new[] {"\r\n", "\n"}, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length <= 0)
                return string.Empty;

            string format = leadingNewLines ? "{0}// {1}" : "// {1}{0}";

            // The replacement runs on the format only, before any line is inserted. A "//" inside
            // the text itself therefore stays as it is.
            format = format.Replace(LineCommentMark, commentId);

            return lines.Aggregate("", (current, line) => current + string.Format(format, NewLine, line));
        }

        /// <summary>
        /// Prefixes each line with "[NNN:]", numbered from offset and zero-padded to three digits,
        /// and ends each output line with a newline. For example, "a" NL "b" gives "[001:]a" and
        /// "[002:]b". An empty string still yields a single "[001:]" line, and a trailing newline
        /// ends the loop without adding an empty numbered line.
        /// </summary>
        public static string AddLineNumbers(this string s, int offset = 1) {
            var sb = new StringBuilder();
            int sLength = s.Length;
            int startIndex = 0;
            int lineNumber = offset;
            string newLinesArray = NewLine;
            int newLinesArrayLength = newLinesArray.Length;
            // for each line
            do {
                // Only Environment.NewLine separates lines, so on Windows a bare "\n" does not
                // start a new numbered line.
                int index = s.IndexOf(newLinesArray, startIndex, StringComparison.Ordinal);
                bool foundLastLine = index < 0;
                string str = foundLastLine ? s.Substring(startIndex) : s.Substring(startIndex, index - startIndex);
                sb.AppendLine(string.Format("[{0:D3}:]{1}", lineNumber, str));
                lineNumber++;
                if (foundLastLine)
                    break;
                startIndex = index + newLinesArrayLength;
            } while (startIndex < sLength);

            return sb.ToString();
        }

        /// <summary>
        /// Spaces outside double quotes separate arguments, and each quote character flips the
        /// state. Pieces are trimmed, one enclosing pair of quotes is removed, and empty pieces
        /// from repeated spaces are dropped. For example, run "a b" c gives run, a b, c.
        /// </summary>
        public static IEnumerable<string> SplitCommandLine(this string commandLine) {
            bool inQuotes = false;

            return commandLine.Split(c => {
                    if (c == '\"')
                        inQuotes = !inQuotes;
                    //exclude char
                    return !inQuotes && c == ' ';
                })
                .Select(arg => arg.Trim().TrimMatchingQuotes('\"'))
                .Where(arg => !string.IsNullOrEmpty(arg));
        }

        /// <summary>
        /// Lazily splits at every character the controller accepts and drops that character. A
        /// trailing piece is always yielded, so n separators give n+1 pieces, including empty ones.
        /// For example, "a  b" split on spaces gives "a", "", "b".
        /// </summary>
        public static IEnumerable<string> Split(this string str, Func<char, bool> controller) {
            var nextPiece = 0;

            for (var c = 0; c < str.Length; c++)
                if (controller(str[c])) {
                    yield return str.Substring(nextPiece, c - nextPiece);
                    nextPiece = c + 1;
                }

            yield return str.Substring(nextPiece);
        }

        /// <summary>
        /// A single-character string consisting only of the quote is not at least two characters
        /// long, so it is returned unchanged.
        /// </summary>
        public static string TrimMatchingQuotes(this string input, char quote) {
            if (input.Length >= 2 && input[0] == quote && input[input.Length - 1] == quote)
                return input.Substring(1, input.Length - 2);

            return input;
        }

        public static string[] ToArgs(this string args) {
            return args.SplitCommandLine().ToArray();
        }

        /// <summary>
        /// File.ReadAllLines reads the whole file at once. Each line is stripped of its comment and
        /// surrounding whitespace, and lines that become blank are left out.
        /// </summary>
        public static IEnumerable<string> FileReadAllLinesRemoveComments(this string path) {
            return File.ReadAllLines(path)
                .Select(line => new {line, trimmed = line.TrimCommentsAndWhiteSpaces()})
                .Where(b => !string.IsNullOrWhiteSpace(b.trimmed))
                .Select(b => b.trimmed);
        }

        /// <summary>
        /// An existing name, whether absolute or relative to the current directory, wins. Otherwise
        /// the first directory in pathArray that contains the file is used, null entries are
        /// skipped, and null is returned when nothing matches.
        /// </summary>
        public static string SearchForFile(this string name, IEnumerable<string> pathArray) {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            if (!File.Exists(name))
                return pathArray.Where(path => path != null)
                    .Select(path => Path.Combine(path, name))
                    .FirstOrDefault(File.Exists);

            // file exists.
            return name;
        }

        public static bool IsFileLocked(this string file) {
            return IsFileLocked(new FileInfo(file));
        }

        /// <summary>
        /// Tries an exclusive read open, and any IOException counts as locked. A missing file
        /// counts as not locked. Exceptions other than IOException, such as access denial, are not
        /// caught and reach the caller.
        /// </summary>
        public static bool IsFileLocked(this FileInfo file) {
            FileStream stream = null;
            if (!file.Exists)
                return false;

            try {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException) {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally {
                // Closes the probe handle so that the check itself does not leave the file locked.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Rewrites "A | B" as "A,B" so that Enum.Parse combines flag names, then tries each type
        /// in order. The first type that parses wins, and its value is placed in en. Because
        /// Enum.Parse also accepts numeric text, a string such as "3" succeeds on the first type.
        /// When every type fails, en stays null and false is returned.
        /// </summary>
        public static bool TryParseEnum(this string str, Type[] enumTypes, out object en, bool ignoreCase = false) {
            en = null;
            foreach (Type enumType in enumTypes) {
                string newstr = str.Replace('|', ',').RemoveWhitespaces();
                try {
                    en = Enum.Parse(enumType, newstr, ignoreCase);
                }
                catch {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// StreamWriter writes UTF-8 without a BOM. The writer is not disposed, because disposing
        /// it would close the MemoryStream being returned. Position is reset so the caller reads
        /// from the start.
        /// </summary>
        public static Stream ToStream(this string str) {
            var stream = new MemoryStream();
            var streamWriter = new StreamWriter(stream);
            streamWriter.Write(str);
            streamWriter.Flush();
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Encoding.Unicode produces UTF-16 little-endian bytes without a BOM.
        /// </summary>
        public static Stream ToUnicodeStreamReader(this string str) {
            return new MemoryStream(
                Encoding.Unicode.GetBytes(str));
        }

        /// <summary>
        /// Produces "k1:v1,k2:v2" in the dictionary's enumeration order. An empty dictionary gives
        /// "".
        /// </summary>
        public static string DicToString<TKey, TVal>(this Dictionary<TKey, TVal> d) {
            string str = "";
            foreach (KeyValuePair<TKey, TVal> pair in d) {
                if (!string.IsNullOrEmpty(str))
                    str += ",";

                str += $"{pair.Key}:{pair.Value}";
            }

            return str;
        }


        /// <summary>
        /// The PLAIN format writes only the values, separated by commas. For example, {1,2} gives
        /// "1,2".
        /// </summary>
        public static string ArrToStr(this Array d) {
            return ((IEnumerable) d).EnumerableToString("PLAIN", -1, false);
        }

        /// <summary>
        /// Each value is written on its own line with no commas, and one newline follows the last
        /// value.
        /// </summary>
        public static string ArrToStrLines(this Array d) {
            return ((IEnumerable) d).EnumerableToString("PLAIN", -1, true);
        }

        /// <summary>
        /// With an empty format, each element is written as "[index]:value", separated by commas.
        /// </summary>
        public static string EnumerableToString(this IEnumerable d) {
            return d.EnumerableToString("");
        }

        public static string EnumerableToString(this IEnumerable d, string formatSpec) {
            return d.EnumerableToString(formatSpec, -1, false);
        }

        public static string EnumerableTToString<T>(
            this IEnumerable<T> d,
            string formatSpec,
            int maxChars,
            bool addNewLines) {
            return ((IEnumerable) d).EnumerableToString(formatSpec, maxChars, addNewLines);
        }

        /// <summary>
        ///     Generates well formatted string of and array or a list, ...
        ///     Each element is written with its index; nested collections are written
        ///     inside braces.
        /// </summary>
        /// <param name="d"></param>
        /// <param name="formatSpec">
        ///     whatever format specifier you want applied to the output.
        ///     if you include x or X in the format specifier, it shall prepend [index]:0x
        ///     if you include PLAIN, only the values are written
        /// </param>
        /// <param name="maxChars"></param>
        /// <param name="addNewLines"></param>
        /// <returns></returns>
        public static string EnumerableToString(
            this IEnumerable d,
            string formatSpec,
            int maxChars,
            bool addNewLines) {
            // A maxChars of zero or less disables truncation. Once the output length reaches
            // maxChars, later items are only counted and "...(total N items)" is appended. The
            // element that crosses the limit is kept whole, so the text can exceed maxChars.
            var isCutShortMax = false;
            var outString = "";
            var index = 0;
            string indexOutput = string.Empty;
            // A spec containing x or X, checked first, gives "[i]:0x" followed by the formatted
            // value. A spec containing PLAIN gives the bare value. Any other spec gives "[i]:"
            // followed by the formatted value. For example, {10,255} with "X2" gives
            // "[0]:0x0A,[1]:0xFF".
            bool specified = !string.IsNullOrWhiteSpace(formatSpec);
            if (specified) {
                if (formatSpec.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0)
                    indexOutput = "{2}[{0}]:0x{1:" + formatSpec + "}";
                else if (formatSpec.IndexOf("PLAIN", StringComparison.OrdinalIgnoreCase) >= 0)
                    indexOutput = "{2}{1}";
                else indexOutput = "{2}[{0}]:{1:" + formatSpec + "}";
            }

            // if d is string, return it.
            if (d is string s) {
                // A string is itself enumerable as characters, so it is returned whole or cut at
                // maxChars instead of being listed character by character.
                if (maxChars <= 0 || s.Length <= maxChars)
                    return s;
                return s.Substring(0, maxChars);
            }

            foreach (object o in d) {
                if (!isCutShortMax) {
                    // add comma is necessary
                    if (!string.IsNullOrEmpty(outString) && !addNewLines)
                        outString += ",";

                    // String elements and nested collections ignore formatSpec and always keep the
                    // "[i]:" prefix. Nested collections recurse without newlines inside braces.
                    // For example, {{1,2},{3}} with the default format gives
                    // "[0]:{[0]:1,[1]:2},[1]:{[0]:3}".
                    var commonEnumerable = o as IEnumerable;

                    if (o is string str)
                        outString += $"{(addNewLines ? NewLine : null)}[{index}]:{str}";
                    else if (commonEnumerable != null)
                        outString += $"{(addNewLines ? NewLine : null)}[{index}]:" +
                                     "{" + $"{commonEnumerable.EnumerableToString(formatSpec, maxChars, false)}" + "}";
                    else if (specified)
                        outString += string.Format(indexOutput, index, o, addNewLines ? NewLine : null);
                    else outString += $"{(addNewLines ? NewLine : null)}[{index}]:{o}";


                    // if reached maxChars in length
                    if (maxChars > 0 && outString.Length >= maxChars)
                        isCutShortMax = true;
                }

                index++;
            }

            // if maxChars was reached, append the item count.
            if (isCutShortMax)
                outString += string.Format("...(total {0} items)", index);

            // The non-short-circuit & gives the same result as && here. A trailing newline is
            // added only when something was written.
            if (!string.IsNullOrEmpty(outString) & addNewLines)
                outString += NewLine;

            return outString;
        }

        public static string ListToString(this IList d, string formatSpec, int maxChars) {
            return ((IEnumerable) d).EnumerableToString(formatSpec, maxChars, false);
        }

        public static string ListToString(this IList d, string formatSpec) {
            return ((IEnumerable) d).EnumerableToString(formatSpec, -1, false);
        }

        public static string ListToString(this IList d) {
            return ((IEnumerable) d).EnumerableToString();
        }

        /// <summary>
        /// Lower-case text, unlike bool.ToString, which gives "True" or "False".
        /// </summary>
        public static string toString(this bool s) {
            return s ? "true" : "false";
        }


        public static string ToEnabledDisabled(this bool s) {
            return s ? "enabled" : "disabled";
        }

        public static string ToEnableDisable(this bool s) {
            return s ? "enable" : "disable";
        }

        public static string ToZeroOne(this bool s) {
            return s ? "1" : "0";
        }

        /// <summary>
        /// Requires at least two characters and the same quote at both ends. For example, "'a'"
        /// gives true with quotMark set to a single quote, while "'a\"" gives false. Blank or
        /// one-character input gives false, with a space as quotMark.
        /// </summary>
        public static bool SurroundedByQuotationMarks(this string s, out char quotMark) {
            if (string.IsNullOrWhiteSpace(s)) {
                quotMark = ' ';
                return false;
            }

            var lenMinusOne = s.Length - 1;
            if (lenMinusOne < 1) {
                quotMark = ' ';
                return false;
            }

            char foundQuotMark = ' ';
            bool b = QuotationMarks.Any(quotationMark => {
                if (s[0] == quotationMark && s[lenMinusOne] == quotationMark) {
                    foundQuotMark = quotationMark;
                    return true;
                }

                return false;
            });
            quotMark = foundQuotMark;
            return b;
        }

        /// <summary>
        /// Runs TrimCommentsAndWhiteSpaces over every sample and discards blank results, which are
        /// the whole-line comments. The rest are compared position by position with
        /// expectedResults. It returns true only if the counts and every entry match.
        /// </summary>
        public static bool TestTrim() {
            string[] valsToTest = {
                "// line comment",
                "   // line comment",
                "    tb.Execute(text:\"test\"    ",
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"te // st\"",
                "tb.Execute(text:\"test\", text2:\"test\"",
                "tb.Execute(text:\"te // st\", text2:\"test\"",
                "tb.Execute(text:\"test\", text2:\"te // st\"",
                "tb.Execute(text:\"te // st\", text2:\"te // st\"",
                "tb.Execute(text:\"test\"  // line comment",
                "tb.Execute(text:\"te // st\" // line comment",
                "tb.Execute(text:\"test\", text2:\"test\" // line comment",
                "tb.Execute(text:\"te // st\", text2:\"test\" // line comment",
                "tb.Execute(text:\"test\", text2:\"te // st\" // line comment",
                "tb.Execute(text:\"te // st\", text2:\"te // st\" // line comment",
                "   tb.Execute(text:\"test\"    ",
                "   tb.Execute(text:\"te // st\"    ",
                "   tb.Execute(text:\"test\", text2:\"test\"    ",
                "   tb.Execute(text:\"te // st\", text2:\"test\"    ",
                "   tb.Execute(text:\"test\", text2:\"te // st\"    ",
                "   tb.Execute(text:\"te // st\", text2:\"te // st\"    ",
                "   tb.Execute(text:\"test\"  // line comment",
                "   tb.Execute(text:\"te // st\" // line comment    ",
                "   tb.Execute(text:\"test\", text2:\"test\" // line comment    ",
                "   tb.Execute(text:\"te // st\", text2:\"test\" // line comment    ",
                "   tb.Execute(text:\"test\", text2:\"te // st\" // line comment    ",
                "   tb.Execute(text:\"te // st\", text2:\"te // st\" // line comment    ",
                "// tb.Execute(text:\"test\"",
                "// tb.Execute(text:\"te // st\"",
                "// tb.Execute(text:\"test\", text2:\"test\"",
                "// tb.Execute(text:\"te // st\", text2:\"test\"",
                "// tb.Execute(text:\"test\", text2:\"te // st\"",
                "// tb.Execute(text:\"te // st\", text2:\"te // st\"",
                "// tb.Execute(text:\"test\"  // line comment",
                "// tb.Execute(text:\"te // st\" // line comment",
                "// tb.Execute(text:\"test\", text2:\"test\" // line comment",
                "// tb.Execute(text:\"te // st\", text2:\"test\" // line comment",
                "// tb.Execute(text:\"test\", text2:\"te // st\" // line comment",
                "// tb.Execute(text:\"te // st\", text2:\"te // st\" // line comment"
            };

            string[] expectedResults = {
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"te // st\"",
                "tb.Execute(text:\"test\", text2:\"test\"",
                "tb.Execute(text:\"te // st\", text2:\"test\"",
                "tb.Execute(text:\"test\", text2:\"te // st\"",
                "tb.Execute(text:\"te // st\", text2:\"te // st\"",
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"te // st\"",
                "tb.Execute(text:\"test\", text2:\"test\"",
                "tb.Execute(text:\"te // st\", text2:\"test\"",
                "tb.Execute(text:\"test\", text2:\"te // st\"",
                "tb.Execute(text:\"te // st\", text2:\"te // st\"",
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"te // st\"",
                "tb.Execute(text:\"test\", text2:\"test\"",
                "tb.Execute(text:\"te // st\", text2:\"test\"",
                "tb.Execute(text:\"test\", text2:\"te // st\"",
                "tb.Execute(text:\"te // st\", text2:\"te // st\"",
                "tb.Execute(text:\"test\"",
                "tb.Execute(text:\"te // st\"",
                "tb.Execute(text:\"test\", text2:\"test\"",
                "tb.Execute(text:\"te // st\", text2:\"test\"",
                "tb.Execute(text:\"test\", text2:\"te // st\"",
                "tb.Execute(text:\"te // st\", text2:\"te // st\"",
            };
            var trimmed = new List<string>();
            foreach (string s in valsToTest) {
                string sn = s.TrimCommentsAndWhiteSpaces();
                if (!string.IsNullOrWhiteSpace(sn))
                    trimmed.Add(sn);
            }

            if (trimmed.Count != expectedResults.Length)
                return false;
            for (var i = 0; i < trimmed.Count; i++)
                if (trimmed[i] != expectedResults[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Alternates between searching for "//" and skipping quoted sections from chrPassed
        /// onward. If no double quote comes before the next marker, the line is cut at that marker.
        /// Otherwise the scan jumps past the closing quote and repeats. For example, f("a // b") //
        /// c becomes f("a // b"). An unmatched quote returns the whole line trimmed, and single
        /// quotes do not protect a marker.
        /// </summary>
        public static string TrimCommentsAndWhiteSpaces(this string s) {
            int nextIndexOfCommentMark;
            int indexOfQuotation;
            var chrPassed = 0;

            do {
                nextIndexOfCommentMark = s.IndexOf(LineCommentMark, chrPassed, StringComparison.Ordinal);
                // no mark found
                if (nextIndexOfCommentMark < 0)
                    return s.Trim();

                // if index of quotaion was before index of comment mark, it means
                // we shouldn't cut anything after and including comment mark
                // OTHERWISE, SCAN UNTIL THE SECOND QUOTATION. after the second
                // quotation, if anything triggers the cutting, cut.
                indexOfQuotation = s.IndexOf('\"', chrPassed);
                // if no quotation is found (indexoof will return -1 then) OR
                // we found a quotation after our clue that it's actually a comment mark, then cut.
                if (indexOfQuotation < 0 || indexOfQuotation > nextIndexOfCommentMark)
                    return s.Substring(0, nextIndexOfCommentMark).Trim();

                // at this point, it's guaranteed that we've found two marks. so indexOfQuotation
                // is the index of the open quotation mark
                chrPassed = indexOfQuotation + 1;
                // if set at the end, this will usually mean somebody messed up the quotations.
                if (chrPassed >= s.Length)
                    return s.Trim();

                // get next quotation index
                indexOfQuotation = s.IndexOf('\"', chrPassed);
                // did my SANITY CHECK. double checking won't hurt 
                if (indexOfQuotation < 0)
                    return s.Trim();
                // Resuming after the closing quote means a "//" inside that quoted pair is never
                // treated as a comment start.
                chrPassed = indexOfQuotation + 1;
            } while (chrPassed < s.Length);

            return s.Trim();
        }

        /// <summary>
        /// Trim removes any mix of the listed whitespace and the quote character from both ends
        /// repeatedly. For example, " \"x\" " becomes x. Whitespace inside the quotes is removed
        /// too, and other characters such as form feeds are not.
        /// </summary>
        public static string TrimQuotAndWhiteSpaces(this string s, char c) {
            return s.Trim(' ', '\n', '\t', '\r', c);
        }

        public static string TrimDoubleQuotAndWhiteSpaces(this string s) {
            return s.Trim(' ', '\n', '\t', '\r', '\"');
        }

        public static string TrimSingleQuotAndWhiteSpaces(this string s) {
            return s.Trim(' ', '\n', '\t', '\r', '\'');
        }

        /// <summary>
        /// Returns the text before the first whitespace character, so input that starts with
        /// whitespace gives "".
        /// </summary>
        public static string UntilWhiteSpace(this string s) {
            return Regex.Split(s, @"\s")[0];
        }

        /// <summary>
        /// Cuts first at whitespace, then at the first of the given characters. For example,
        /// "abc,def ghi" with ',' gives "abc".
        /// </summary>
        public static string UntilWhiteSpaceAndChars(this string s, params char[] c) {
            return Regex.Split(s, @"\s")[0].Split(c)[0];
        }

        /// <summary>
        /// \s matches spaces, tabs and line breaks, so each one is replaced separately. For
        /// example, "a \t b" with "_" gives "a___b".
        /// </summary>
        public static string ReplaceWhitespaces(this string s, string newc) {
            return Regex.Replace(s, @"\s", newc);
        }

        public static string RemoveWhitespaces(this string s) {
            return Regex.Replace(s, @"\s", "");
        }

        /// <summary>
        ///     Finds index of a tag char (will tipically be ',' or ';' or '\0') and returns -1 if ...
        /// </summary>
        /// <param name="s"></param>
        /// <param name="tag"></param>
        /// <param name="open"></param>
        /// <param name="close"></param>
        /// <returns></returns>
        public static int LastIndexOfAfterOpenClose(this string s, char tag, char[] open, char[] close) {
            var isInTag = false;
            var closeCharIndex = 0;

            for (int i = s.Length - 1; i >= 0; i--) {
                if (!isInTag && s[i] == tag)
                    return i;

                if (isInTag && s[i] == open[closeCharIndex])
                    isInTag = false;
                else if (!isInTag) {
                    // Starts at -1 because Any increments it once per tested character, so it
                    // holds the index of the matching close character when Any returns true.
                    closeCharIndex = -1;
                    isInTag = close.Any(closeChar => {
                        closeCharIndex++;
                        return s[i] == closeChar;
                    });
                }
            }

            return -1;
        }

        /// <summary>
        ///     Finds index of a tag char (will tipically be ',' or ';' or '\0') and returns -1 if ...
        /// </summary>
        /// <param name="s"></param>
        /// <param name="tag"></param>
        /// <param name="open"></param>
        /// <param name="close"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public static int FirstIndexOfBeforeOpenClose(this string s, char tag, char[] open, char[] close, int start = 0) {
            var inTag = false;
            int length = s.Length;
            var openCharIndex = 0;

            if (start >= length)
                return -1;
            for (int i = start; i < length; i++) {
                if (!inTag && s[i] == tag)
                    return i;

                if (inTag && s[i] == close[openCharIndex])
                    inTag = false;
                else if (!inTag) {
                    // Set to -1 so that the increments inside Any leave it at the index of the
                    // matching open character.
                    openCharIndex = -1;
                    inTag = open.Any(openChar => {
                        openCharIndex++;
                        return s[i] == openChar;
                    });
                }
            }

            return -1;
        }

        /// <summary>
        ///     Finds index of a tag char (will tipically be ',' or ';' or '\0') and returns -1 if ...
        /// </summary>
        /// <param name="s"></param>
        /// <param name="tag"></param>
        /// <param name="open"></param>
        /// <param name="close"></param>
        /// <returns></returns>
        public static int IndexOfAfterOpenClose(this string s, char tag, char open, char close) {
            var i = 0;
            do {
                if (i >= s.Length)
                    return -1;

                int tagChar;

                // find it 
                tagChar = s.IndexOf(tag, i);
                if (tagChar == -1)
                    return -1;

                int openChar;
                // if it's before parenthesis open, the tag is valid
                openChar = s.IndexOf(open, i);
                if (openChar == -1 || tagChar < openChar)
                    return tagChar;
                // open char was found. so index is open +1...
                i = openChar + 1;
                // make sure we didn't just provide some garbage to index
                if (i >= s.Length)
                    return -1;
                // open char was found. now find close char
                openChar = s.IndexOf(close, i);
                // if no close char is found, something REALLY wrong is going on
                if (openChar == -1)
                    return -1;
                i = openChar + 1;
            } while (i < s.Length);

            return -1;
        }

        /// <summary>
        /// oldStr is used as a regex pattern, so characters such as '.' match any character, and
        /// newStr can contain $ group substitutions.
        /// </summary>
        public static string ReplaceIgnoreCase(this string s, string oldStr, string newStr) {
            return Regex.Replace(s, oldStr, newStr, RegexOptions.IgnoreCase);
        }

        /// <summary>
        ///     Returns new array of 0 length on error. I know this is very bad, but
        ///     stupid callers took advantage of me
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static byte[] HexToByteArray(this string s) {
            // Reads two hex digits per byte. For example, "0AFF" gives {0x0A, 0xFF}. An invalid
            // digit, or an odd length (where the last Substring(i, 2) throws), returns an empty
            // array.
            var numChars = s.Length;
            var bytes = new byte[numChars / 2];
            try {
                for (var i = 0; i < numChars; i += 2)
                    bytes[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            }
            catch {
                return new byte[0];
            }

            return bytes;
        }

        public static string BytesToHex(this byte[] bytes) {
            return bytes.ByteArrayToHex();
        }

        /// <summary>
        /// Each byte becomes two upper-case digits. For example, {1, 171} gives "01AB".
        /// </summary>
        public static string ByteArrayToHex(this IEnumerable<byte> bytes) {
            return bytes.Select(b => b.ToString("X2"))
                .Aggregate("", (current, bStr) => current + bStr);
        }

        /// <summary>
        /// Parses the hex value as a long and prints it in base 2 without leading zeros. For
        /// example, "0x0F" gives "1111".
        /// </summary>
        public static string HexToBinString(string inVal) {
            return Convert.ToString((long) HexTo(inVal, typeof(long)), 2);
        }

        /// <summary>
        /// For example, "0b1010" is parsed as 10 and printed as "A".
        /// </summary>
        public static string BinToHexString(string inVal) {
            return ((long) BinStringTo(typeof(long), inVal)).ToString("X");
        }

        public static string ToBinString(this byte inVal) {
            return ToBinString((object) inVal, 0);
        }

        /// <summary>
        /// A string is treated as hex. Other values use Convert.ToString(value, 2), which exists
        /// for byte, short, int and long and is reached by widening from sbyte, ushort and uint;
        /// ulong goes through its 64-bit pattern, and for other types bin stays null. sizeInBytes
        /// keeps only the low 8*n bits.
        /// </summary>
        public static string ToBinString(this object inVal, byte sizeInBytes = 0) {
            string bin = null;
            if (inVal is string)
                return HexToBinString((string) inVal);

            Type type = inVal.GetType();

            MethodInfo methodInfo = typeof(Convert).GetMethod("ToString",
                new[] {type, typeof(int)});
            if (methodInfo != null)
                bin = (string) methodInfo.Invoke(null, new[] {inVal, 2});
            else if (inVal is ulong)
                bin = Convert.ToString(unchecked((long) (ulong) inVal), 2);

            // Keeps only the low 8*sizeInBytes bits. For example, (short)-1 gives sixteen 1s, and
            // sizeInBytes 1 keeps the last eight.
            if (sizeInBytes > 0 && bin.Length > 8 * sizeInBytes)
                bin = bin.Substring(bin.Length - 8 * sizeInBytes);

            return bin;
        }

        public static string ToHexString(this object inVal, byte sizeInBytes = 0, bool enlargeString = false) {
            string hexval = null;

            // Calls the instance ToString(string) overload with "X" through reflection. Values
            // whose type has no such overload give "".
            MethodInfo methodinfo = inVal.GetType().GetMethod("ToString",
                new[] {typeof(string)});

            if (methodinfo != null)
                hexval = (string) methodinfo.Invoke(inVal, new object[] {"X"});

            if (string.IsNullOrEmpty(hexval))
                return "";

            // Keeps the low 2*sizeInBytes digits, and enlargeString then left-pads with zeros to
            // that width. For example, 0x1234 with size 1 gives "34", and 5 with size 2 and
            // enlargeString gives "0005".
            if (sizeInBytes > 0 && hexval.Length > 2 * sizeInBytes)
                hexval = hexval.Substring(hexval.Length - 2 * sizeInBytes);

            if (!enlargeString || sizeInBytes <= 0)
                return hexval;
            var valsLeft = 2 * sizeInBytes - hexval.Length;
            if (valsLeft > 0)
                hexval = new string('0', valsLeft) + hexval;

            return hexval;
        }

        /// <summary>
        /// Removes only a lower-case "0x" prefix, keeps the last digits that fit the target type,
        /// and calls the type's static Parse(string, NumberStyles) with AllowHexSpecifier. For
        /// example, "0x1FF" to byte becomes "FF", which is 255. A type without that Parse overload
        /// gives null.
        /// </summary>
        public static object HexTo(this string hexString, Type retType) {
            object retVal = null;

            if (hexString.StartsWith("0x")) hexString = hexString.Substring(2);

            // Marshal.SizeOf gives bytes, and shifting left by one doubles it into a count of hex
            // digits.
            int targetNumBytes = Marshal.SizeOf(retType) << 1;

            if (hexString.Length > targetNumBytes)
                hexString = hexString.Substring(hexString.Length - targetNumBytes);

            MethodInfo methodinfo = retType.GetMethod("Parse",
                new[] {typeof(string), typeof(System.Globalization.NumberStyles)});

            if (methodinfo != null)
                retVal = methodinfo.Invoke(null, new object[] {hexString, AllowHexSpecifier});

            return retVal;
        }

        public static object HexStringTo(Type retType, string hexString) {
            return hexString.HexTo(retType);
        }

        /// <summary>
        /// Removes a "0b" prefix, parses in base 2 as a long, then converts with
        /// Convert.ChangeType. That conversion throws OverflowException when the value does not fit
        /// retType. For example, "0b101" to int gives 5.
        /// </summary>
        public static object BinStringTo(Type retType, string binString) {
            if (binString.StartsWith("0b")) binString = binString.Substring(2);

            object intVal = Convert.ToInt64(binString, 2);
            return Convert.ChangeType(intVal, retType);
        }

        /// <summary>
        /// For example, "0b1010" gives 10.
        /// </summary>
        public static int BinStringToInt(this string binString) {
            return (int) BinStringTo(typeof(int), binString);
        }
    }
}
