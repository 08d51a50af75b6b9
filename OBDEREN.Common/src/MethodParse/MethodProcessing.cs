/*
 * Turns script text into calls on named objects. CommandReader stacks line sources, such as files
 * and in-memory buffers for repeated blocks. GetCommand pulls lines from it, runs the '#'
 * preprocessor against the static define table, and joins lines until a ';' ends a command; it can
 * also gather a whole ///<Run…Code> block or script file for a script engine. GetMethodDict splits
 * one command into a case-insensitive dictionary of the function or member name and its named
 * parameter values, nesting dictionaries for inner calls and member reads. TryGetMemberInfo
 * resolves that dictionary to a reflection member of an object from a table, ParseParameter
 * converts the string values to parameter types, and GetCommands builds blank templates in the
 * same syntax.
 */
using OBDEREN.Common.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using static OBDEREN.Common.Utils.StringExtension;
using ObjectContainer = OBDEREN.Common.Utils.ObjectContainer<object, OBDEREN.Common.Utils.InvokeRequiredDelegate, OBDEREN.Common.Utils.InvokeDelegate>;

namespace OBDEREN.Common.MethodParse
{

    /// <summary>
    /// Keeps its defines, code block tags and code text builder in static fields, so every reader
    /// and caller shares them.
    /// </summary>
    public static class MethodProcessing
    {
        /// <summary>
        /// Each key string is the enum member's name, e.g. FuncStr is "Func". GetMethodDict uses
        /// FuncStr, PropFieldStr and PropFieldValueStr as dictionary keys, and FindAmbig uses
        /// ReturnStr as a prefix.
        /// </summary>
        public static readonly string FuncStr = SpecialKeys.Func.ToString();
        public static readonly string PropFieldStr = SpecialKeys.PropField.ToString();
        public static readonly string PropFieldValueStr = SpecialKeys.PropFieldValue.ToString();
        public static readonly string ReturnStr = SpecialKeys.Return.ToString();
        public static readonly string ReturnLateStr = SpecialKeys.ReturnLate.ToString();
        public static readonly string ReturnLateCallbackStr = SpecialKeys.ReturnLateCallback.ToString();
        public static readonly string ToleranceStr = SpecialKeys.Tolerance.ToString();
        public static readonly string ToleranceAbsStr = SpecialKeys.ToleranceAbs.ToString();
        public static readonly string SleepStr = SpecialKeys.Sleep.ToString();
        public static readonly string SleepAfterStr = SpecialKeys.SleepAfter.ToString();
        public static readonly string TimeOutStr = SpecialKeys.TimeOut.ToString();
        public static readonly string TolAbsDiscrStr = SpecialKeys.TolAbsDiscr.ToString();

        /// <summary>
        /// Lower-case text for four flags, e.g. BitsHigh maps to "bitshigh"; None, ErrorBit and
        /// WarningBit have no entry.
        /// </summary>
        public static Dictionary<SpecialKeyReturnFlags, string> SpecialKeyReturnFlagStrings =
            new Dictionary<SpecialKeyReturnFlags, string>()
            {
                { SpecialKeyReturnFlags.Strict,SpecialKeyReturnFlags.Strict.ToString().ToLower() },
                { SpecialKeyReturnFlags.Poll, SpecialKeyReturnFlags.Poll.ToString().ToLower() },
                { SpecialKeyReturnFlags.BitsHigh, SpecialKeyReturnFlags.BitsHigh.ToString().ToLower() },
                { SpecialKeyReturnFlags.BitsLow, SpecialKeyReturnFlags.BitsLow.ToString().ToLower() },
            };


        /// <summary>
        /// Shared by every GetCommand call on every reader; it is cleared at the start of each call
        /// and collects the body lines of a code block.
        /// </summary>
        private static readonly StringBuilder CompileStringBuilder = new StringBuilder();



        public const char CommandTerminator = ';';
        public const char NameValueSeparator = ':';
        public const char ParameterSeparator = ',';
        public const char OpenBracket = '(';
        public const char CloseBracket = ')';
        /// <summary>
        /// ObjMembSeperator and DecimalPoint are the same character, so GetMethodDict tells a
        /// number such as 1.5 from a member path such as dev.Value by whether the first character
        /// can start a number.
        /// </summary>
        public const char ObjMembSeperator = '.';
        public const char DecimalPoint = '.';
        public const char PropFieldValSeperator = '=';
        public const char GenTypeSeperator = '`';
        /// <summary>
        /// Parameter name that GetMethodDict removes from its result and turns into the hideCmd
        /// output; the values "1" and "true", in any case, set it.
        /// </summary>
        public const string hideCmdStr = "HideCmd";

        /// <summary>
        /// Matches a line whose first non-blank character is '#': group 1 is the directive, group 2
        /// the name and group 3 the value. Groups 2 and 3 take only letters, digits and
        /// underscores, and anything after them is ignored.
        /// </summary>
        private static Regex _preprocessor = new Regex(@"^\s*#(\w+)\s*(\w*)\s*(\w*).*$", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Values are powers of two so they can be combined, e.g. Strict | Poll is 3.
        /// </summary>
        [Flags]
        public enum SpecialKeyReturnFlags
        {
            None = 0,
            Strict = 1,
            Poll = 2,
            BitsHigh = 4,
            BitsLow = 8,
            ErrorBit = 16,
            WarningBit = 32,
        }

        /// <summary>
        /// Names double as reserved dictionary keys; FindAmbig does not count an entry whose key
        /// parses as one of these members as a method argument.
        /// </summary>
        public enum SpecialKeys
        {
            Func = 1,
            PropField = 2,
            PropFieldValue = 3,
            Return = 4,
            ReturnLate = 5,
            Tolerance = 6,
            ToleranceAbs = 7,
            Sleep = 8,
            SleepAfter = 9,
            TimeOut = 10,
            TolAbsDiscr = 11,
            ReturnLateCallback = 12,
        }

        /// <summary>
        /// Stack of line sources. The newest stream added is read first, and when it runs out,
        /// reading falls back to the one below it, so a pushed stream acts like an include or a
        /// replayed block. The Current* properties describe the stream that gave the last line and
        /// feed LineInfo, e.g. "[name:12]" or "[name:12:REPEAT2]".
        /// </summary>
        public class CommandReader
        {
            public bool Compile { get; set; }
            public string ScriptCode { get; set; }
            /// <summary>
            /// Text read so far that follows the last returned command and has no ';' yet;
            /// GetCommand appends lines here and cuts commands off its front.
            /// </summary>
            public string Reminder;
            public string Command;
            public bool FoundCommand;
            public int CurrentLineNumber { get; private set; }
            public string CurrentFileName { get; private set; }
            public int CurrentRepeatCounter { get; private set; }
            public string CurrentFileFolder { get; private set; }
            public string RepeatInfo => CurrentRepeatCounter > 0 ? $"REPEAT{CurrentRepeatCounter}" : "";
            public string LineInfo => CurrentRepeatCounter <= 0
                ? $"[{CurrentFileName}:{CurrentLineNumber}]"
                : $"[{CurrentFileName}:{CurrentLineNumber}:REPEAT{CurrentRepeatCounter}]";
            public string InitialFileName { get; private set; }
            public string InitialFilePath { get; private set; }
            public bool CommandIsFile { get; set; }
            public string CurrentFileExtension { get; set; }
            public string CurrentFilePath { get; set; }

            private bool _firstStreamLoaded;
            private string _line;
            /// <summary>
            /// Set by GetCommand just before it returns false on a preprocessor error; nothing in
            /// this class clears it.
            /// </summary>
            public string Error;

            private readonly List<StreamInfo> _streamList = new List<StreamInfo>();
            /// <summary>
            /// Always the last list index, or -1 when the list is empty, because streams are only
            /// added at the end and only the last one is removed.
            /// </summary>
            private int _currentStreamIndex = -1;



            /// <summary>
            /// True when the last ReadLine took its line from a stream that had just been pushed,
            /// resumed or restarted; GetCommand uses it to catch a script file on its first line.
            /// </summary>
            public bool FileChange = true;

            /// <summary>
            /// Bookkeeping for one stream; Line holds the number of the last line read, so an outer
            /// stream's count resumes after a pushed stream ends.
            /// </summary>
            private class StreamInfo
            {
                public string Name;

                public string Path;

                public string Extension;

                public int Line;

                /// <summary>
                /// Factory for the reader; ReadLine calls it lazily on the first read and again for
                /// each repeat pass after SkipCurrentStream cleared OpenedStreamReader.
                /// </summary>
                public Func<StreamReader> GetStreamReader;

                public StreamReader OpenedStreamReader;

                public string Folder;
                /// <summary>
                /// Passes left, 0 for plain files. SkipCurrentStream decrements it and restarts the
                /// stream while it stays above zero.
                /// </summary>
                public int RepeatCounter;
                /// <summary>
                /// Line number the count restarts from whenever the stream is opened, so replayed
                /// lines carry the numbers of their source lines.
                /// </summary>
                public int LineOffset;
            }


            public void AddStream(Func<StreamReader> srFunc, string fileName = null, string path = null, int repeatCount = 0, int lineOffset = 0)
            {
                // Only the first stream with a path sets InitialFileName and InitialFilePath; Init
                // does not reset _firstStreamLoaded, so they stay fixed for the reader's lifetime.
                if (!_firstStreamLoaded && !string.IsNullOrEmpty(path))
                {
                    InitialFileName = fileName;
                    InitialFilePath = path;
                    _firstStreamLoaded = true;
                }

                string folder = null;
                string extension = null;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    // GetExtension keeps the leading dot, e.g. ".py", which is the form GetCommand
                    // compares with ExtendedScriptFile.Key.
                    folder = System.IO.Path.GetDirectoryName(path);
                    extension = System.IO.Path.GetExtension(path);
                }
                _line = null;
                _currentStreamIndex = _streamList.Count;
                StreamInfo ssr = new StreamInfo()
                {
                    Line = 0,
                    LineOffset = lineOffset,
                    Name = fileName,
                    GetStreamReader = srFunc,
                    Path = path,
                    Folder = folder,
                    Extension = extension,
                    RepeatCounter = repeatCount
                };
                _streamList.Add(ssr);
            }

            /// <summary>
            /// Closes every opened reader and empties the stack, so ReadLine returns null until a
            /// stream is added again.
            /// </summary>
            public void CloseStreams()
            {
                foreach (var streamReader in _streamList.Select(ssr => ssr.OpenedStreamReader).Where(streamReader => streamReader != null))
                {
                    streamReader.Close();
                    streamReader.Dispose();
                }
                _streamList.Clear();
                _currentStreamIndex = -1;
                _line = null;
            }

            /// <summary>
            /// Stack StreamReaders til en ikke er <c>null</c>
            /// </summary>
            public string ReadLine()
            {
                // Reads from the top stream and pops exhausted streams until one yields a line or
                // the stack is empty, so null means the end of all input. With no streams at all,
                // FileChange is also cleared.
                if (_streamList.IsListNullOrEmpty() || _currentStreamIndex < 0)
                {
                    _line = null;
                    FileChange = false;
                    return null;
                }
                while (_currentStreamIndex >= 0)
                {
                    var ssr = _streamList[_currentStreamIndex];
                    if (ssr.OpenedStreamReader == null)
                    {
                        ssr.OpenedStreamReader = ssr.GetStreamReader();
                        ssr.Line = ssr.LineOffset;
                    }
                    // _line is null only on the first read after a push, a pop or a repeat
                    // restart, so this marks that the reported file position must be reloaded from
                    // the stream.
                    FileChange = _line == null;
                    _line = ssr.OpenedStreamReader.ReadLine();
                    // Reloading from ssr.Line makes the count resume where that stream stopped;
                    // e.g. when a pushed stream ends, the outer file goes on with its next line
                    // number.
                    if (FileChange || string.IsNullOrEmpty(CurrentFileName))
                    {
                        CurrentRepeatCounter = ssr.RepeatCounter;
                        CurrentLineNumber = ssr.Line;
                        CurrentFileName = ssr.Name;
                        CurrentFilePath = ssr.Path;
                        CurrentFileFolder = ssr.Folder;
                        CurrentFileExtension = ssr.Extension;
                    }
                    // The increment also happens on the null read that ends a stream; that stream
                    // is then either restarted from LineOffset or removed.
                    CurrentLineNumber++;
                    ssr.Line = CurrentLineNumber;
                    if (_line == null)
                    {
                        // End of this stream: restart it for another pass or pop it, then loop to
                        // read from whatever is now on top.
                        SkipCurrentStream(ssr);
                    }
                    else
                    {
                        break;
                    }
                }
                return _line;
            }

            /// <summary>
            /// Returns the reader to an empty state before a new run. Error, ScriptCode,
            /// CurrentFileFolder and the initial file name and path are not touched here.
            /// </summary>
            public void Init()
            {
                CloseStreams();
                _line = null;
                Compile = false;
                CommandIsFile = false;
                CurrentFileName = null;
                CurrentRepeatCounter = 0;
                CurrentFilePath = null;
                CurrentFileExtension = null;
                CurrentLineNumber = 0;
                Reminder = "";
                Command = "";
                FoundCommand = false;
            }

            /// <summary>
            /// Ends one pass of the current stream. With passes left, the reader is dropped without
            /// closing so GetStreamReader can hand out a new one; for a repeat buffer it rewinds
            /// the shared MemoryStream, which closing this reader would also close. Example:
            /// RepeatCounter 3 gives passes reported as REPEAT3, REPEAT2 and REPEAT1, and then the
            /// stream is closed and popped.
            /// </summary>
            private void SkipCurrentStream(StreamInfo ssr)
            {
                ssr.RepeatCounter--;
                if (ssr.RepeatCounter > 0)
                {
                    ssr.OpenedStreamReader = null;
                }
                else
                {
                    ssr.OpenedStreamReader.Close();
                    ssr.OpenedStreamReader.Dispose();
                    ssr.OpenedStreamReader = null;
                    _streamList.RemoveAt(_currentStreamIndex);
                    // The current entry is always the last one, so after RemoveAt the stream below
                    // becomes current.
                    _currentStreamIndex--;
                }
                _line = null;
            }



            /// <summary>
            /// Ends the current stream's pass as if it had run out; GetCommand uses it to drop a
            /// script file after reading its first line. It needs a current stream with an opened
            /// reader.
            /// </summary>
            public void CloseCurrentStream()
            {
                var ssr = _streamList[_currentStreamIndex];
                SkipCurrentStream(ssr);
            }
        }

        /// <summary>
        /// Die letzte zusammengesetzte Command-Zeile wird in <see cref="CommandReader.Command"/> zurückgegeben.<p />
        /// Kommentar wird korrekt ignoriert.<p />
        /// Wenn Zusammensetzung wie üblich mit Semikolon endet, kann eine neue Suche schon gestartet werden,
        /// ansonsten müssen zunächst verbindende Buchstaben herausprozessiert werden.
        /// </summary>
        public static bool GetCommand(CommandReader cr)
        {
            // Pulls lines from cr until it can hand back one command in cr.Command and return
            // true; it returns false at the end of input or on a preprocessor error reported in
            // cr.Error. A command is text up to a ';' in Reminder, or the lines of a ///<RunXCode>
            // block with ScriptCode set to X, or a script file's path with CommandIsFile set.
            // compilerMode and suppressOutput are locals, so they only carry across lines read
            // within one call.
            bool compilerMode = false;
            bool suppressOutput = false;
            CompileStringBuilder.Clear();
            while (true)
            {
                if (!compilerMode)
                {
                    // Checked before any new line is read, so several commands on one line come
                    // out one per call; e.g. Reminder "a.F(x:1); b.G();" gives the command
                    // "a.F(x:1)" and keeps "b.G();".
                    var commandEndIndex = cr.Reminder.FirstIndexOfBeforeOpenClose(CommandTerminator, QuotationMarks, QuotationMarks);
                    if (commandEndIndex != -1)
                    {
                        cr.Command = cr.Reminder.Substring(0, commandEndIndex).Trim();
                        cr.FoundCommand = true;
                        int nextStartPosition = commandEndIndex + 1;
                        cr.Reminder = nextStartPosition < cr.Reminder.Length ? cr.Reminder.Substring(nextStartPosition).Trim() : "";
                        return true;
                    }
                }

                var line = cr.ReadLine();
                // A stream whose extension equals ExtendedScriptFile.Key is not parsed line by
                // line. On its first line its path becomes the command, marked for the engine
                // named by ExtendedScriptFile.Value, and the stream is dropped.
                if (cr.FileChange && cr.CurrentFileExtension == ExtendedScriptFile.Key)
                {
                    cr.ScriptCode = ExtendedScriptFile.Value;
                    cr.Compile = true;
                    cr.Command = cr.CurrentFilePath;
                    cr.CloseCurrentStream();
                    cr.CommandIsFile = true;
                    return true;
                }

                // End of all streams; any text left in Reminder without a ';' is not returned.
                if (line == null)
                {
                    return false;
                }

                // The preprocessor runs only outside code blocks, so '#' lines inside a
                // ///<Run…Code> block reach the script text unchanged.
                if (!compilerMode)
                {
                    //PreProcessor
                    var preprocessing = false;
                    // State for collecting a #repeat body: body lines are written into repeatedMs
                    // until #endrepeat, then replayed through a pushed stream.
                    MemoryStream repeatedMs = null;
                    StreamWriter streamWriter = null;
                    int repeats = 0;
                    int lineOffset = 0;
                    while (true)
                    {
                        var ppMatch = _preprocessor.Match(line);
                        if (ppMatch.Success)
                        {
                            var ppGroups = ppMatch.Groups;
                            var tag = ppGroups[1].Value;
                            var def = ppGroups[2].Value;
                            // While a repeat body is being collected, these directives are not
                            // run; they fall through and are written into the body, so they take
                            // effect on each replayed pass.
                            if (!preprocessing)
                            {
                                // There is a single level of conditional state: #else flips it,
                                // #endif clears it, and every other directive, including a nested
                                // #ifdef, is skipped while output is suppressed.
                                switch (tag)
                                {
                                    case "else":
                                        suppressOutput = !suppressOutput;
                                        goto readLine;
                                    case "endif":
                                        suppressOutput = false;
                                        goto readLine;
                                }
                                if (suppressOutput)
                                {
                                    goto readLine;
                                }
                                switch (tag)
                                {
                                    case "undefall":
                                    case "undefineall":
                                        // DefinesDictionary is static, so defines made here are
                                        // seen by every reader and last across calls until
                                        // cleared.
                                        DefinesDictionary.Clear();
                                        goto readLine;
                                    case "define":
                                        if (string.IsNullOrWhiteSpace(def))
                                        {
                                            cr.Error = $"Preprocessor failed: Missing define value, tag:{tag}";
                                            return false;
                                        }
                                        // Group 3 may be empty, e.g. "#define DEBUG" stores an
                                        // empty value, and the name still counts as defined for
                                        // #ifdef.
                                        string strVal = ppGroups[3].Value;
                                        DefinesDictionary[def] = strVal;
                                        goto readLine;
                                    case "undef":
                                    case "undefine":
                                        if (string.IsNullOrWhiteSpace(def))
                                        {
                                            cr.Error = $"Preprocessor failed: Missing undefine value, tag:{tag}";
                                            return false;
                                        }
                                        DefinesDictionary.Remove(def);
                                        goto readLine;
                                    case "ifndef":
                                        if (string.IsNullOrWhiteSpace(def))
                                        {
                                            cr.Error = $"Preprocessor failed: Missing ifndef value, tag:{tag}";
                                            return false;
                                        }
                                        // #ifndef suppresses the following lines when the name is
                                        // defined, and #ifdef suppresses them when it is not.
                                        suppressOutput = DefinesDictionary.ContainsKey(def);
                                        goto readLine;
                                    case "ifdef":
                                        if (string.IsNullOrWhiteSpace(def))
                                        {
                                            cr.Error = $"Preprocessor failed: Missing ifdef value, tag:{tag}";
                                            return false;
                                        }
                                        suppressOutput = !DefinesDictionary.ContainsKey(def);
                                        goto readLine;
                                    default:
                                        break;
                                }
                            }
                            switch (tag)
                            {
                                // The count may be a literal or the name of a define, looked up at
                                // SetOnly; e.g. after "#define N 3", "#repeat N" gives three
                                // passes.
                                case "repeat":
                                    if (string.IsNullOrWhiteSpace(def))
                                    {
                                        cr.Error = $"Preprocessor failed: Missing repeat count, tag:{tag}";
                                        return false;
                                    }
                                    goto SetOnly;
                                case "endrepeat":
                                    // An #endrepeat with no open body is ignored. After "#repeat
                                    // 0" the body is collected and then dropped here, so the block
                                    // never runs.
                                    if (repeats == 0)
                                    {
                                        goto readLine;
                                    }
                                    else if (repeatedMs == null)
                                    {
                                        cr.Error = $"Preprocessor failed: endrepeat fatal error, tag:{tag}, def:{def}";
                                        return false;
                                    }
                                    // Flush so that the buffer holds every written line before it
                                    // is read.
                                    streamWriter.Flush();
                                    var rms = repeatedMs;
                                    rms.Position = 0;
                                    // The factory rewinds the same buffer each time, so every pass
                                    // reads the body from its start.
                                    Func<StreamReader> srFunc = () =>
                                    {
                                        rms.Position = 0;
                                        return new StreamReader(rms);
                                    };
                                    // Pushed with the current file name and path so that LineInfo
                                    // points at the source file, and lineOffset keeps the original
                                    // line numbers; the next read comes from this stream because
                                    // it is now on top.
                                    cr.AddStream(srFunc, cr.CurrentFileName, cr.CurrentFilePath, repeats, lineOffset);
                                    goto readLine;

                                SetOnly:
                                    if (DefinesDictionary.TryGetValue(def, out string sval))
                                    {
                                        def = sval;
                                    }
                                    // int.TryParse accepts negative numbers; any count of 1 or
                                    // less still gives one pass, because SkipCurrentStream stops
                                    // once the counter is not above zero.
                                    if (!int.TryParse(def, out repeats))
                                    {
                                        cr.Error = $"Preprocessor failed: Unable to parse number or repeats, tag:{tag}, def:{def}";
                                        return false;
                                    }
                                    // The number of the #repeat line, so the first body line is
                                    // numbered one higher on every pass.
                                    lineOffset = cr.CurrentLineNumber;
                                    line = cr.ReadLine();
                                    if (line == null)
                                    {
                                        return false;
                                    }
                                    repeatedMs = new MemoryStream();
                                    streamWriter = new StreamWriter(repeatedMs);
                                    preprocessing = true;
                                    // Goes back into the loop with the first body line so it is
                                    // matched against the preprocessor pattern too; an #endrepeat
                                    // right away gives an empty body.
                                    continue;  //read next line
                                default:
                                    break;

                            }
                            // Any other directive outside a repeat body is an error, e.g. a
                            // misspelled "#ifdeff X".
                            if (!preprocessing)
                            {
                                cr.Error = $"Preprocessor failed: tag:{tag}, def:{def}";
                                return false;
                            }
                        }
                        // A body line, or a directive inside the body, is written to the buffer
                        // instead of being handled now; end of input before #endrepeat returns
                        // false.
                        if (preprocessing)
                        {
                            streamWriter.WriteLine(line);
                            line = cr.ReadLine();
                            if (line == null)
                            {
                                return false;
                            }
                            continue;
                        }
                        break;
                    }
                    //Prepocessor-End
                    if (suppressOutput) continue;
                }

                // Tag lines are consumed without being added to the code text.
                bool isTag = false;
                if (!compilerMode)
                {
                    var m = _runCodeOpen.Match(line);
                    if (m.Success)
                    {
                        // The captured name, e.g. X in "/// <RunXCode>", is kept so that only a
                        // closing tag with the same name ends the block; a closing tag with
                        // another name is dropped and collection goes on.
                        compilerMode = true;
                        _runCodeOpenTag = m.Groups[1].Value;
                        isTag = true;
                    }
                }
                if (compilerMode)
                {
                    var m = _runCodeClose.Match(line);
                    if (m.Success)
                    {
                        _runCodeCloseTag = m.Groups[1].Value;
                        if (_runCodeCloseTag == _runCodeOpenTag)
                        {
                            compilerMode = false;
                            cr.ScriptCode = _runCodeCloseTag;
                            cr.Compile = true;
                            cr.CommandIsFile = false;
                        }
                        isTag = true;
                    }
                }
                // cr.Compile is not cleared here, so the caller has to reset it (Init does) after
                // taking a compiled command; while it is still true, the next line read is
                // returned alone as compiled code.
                if (compilerMode || cr.Compile)
                {
                    if (!isTag)
                    {
                        CompileStringBuilder.AppendLine(line);
                    }
                    if (!cr.Compile)
                    {
                        continue;
                    }
                    // Reminder is cleared, so text from before the block that had no ';' yet is
                    // discarded.
                    cr.Command = CompileStringBuilder.ToString();
                    cr.Reminder = "";
                    cr.FoundCommand = true;
                    return true;
                }

                // Ordinary line: comments and surrounding white space are removed, and the rest is
                // appended to Reminder.
                var trimmedLine = line.TrimCommentsAndWhiteSpaces();
                if (!string.IsNullOrWhiteSpace(trimmedLine))
                {
                    char lastChar = trimmedLine.Last();
                    // The space keeps the words of consecutive lines apart; e.g. "a.F(x:1," and
                    // "y:2);" are joined as "a.F(x:1, y:2);".
                    if (!Char.IsWhiteSpace(lastChar) && lastChar != CommandTerminator)
                    {
                        trimmedLine += ' ';
                    }
                    cr.Reminder += trimmedLine;
                }
            readLine:;
            }
        }

        /// <summary>
        /// Clears the static define table that all readers share.
        /// </summary>
        public static void ClrAllDefs()
        {
            DefinesDictionary.Clear();
        }

        public static string Defs()
        {
            return DefinesDictionary.DicToString();
        }

        /// <summary>
        /// With en true the value is added or replaced; with en false the define is removed if
        /// present, so removing an unknown name does nothing.
        /// </summary>
        public static void DefineUnDefine(string define, string value, bool en)
        {
            if (en)
            {
                DefinesDictionary[define] = value;
            }
            else
            {
                if (IsDefined(define))
                {
                    DefinesDictionary.Remove(define);
                }
            }
        }
        public static bool IsDefined(string def)
        {
            return DefinesDictionary.ContainsKey(def);
        }
        /// <summary>
        /// Throws when the name is not defined or its value is not an integer.
        /// </summary>
        public static int GetDefInt(string def)
        {
            return int.Parse(DefinesDictionary[def]);
        }
        /// <summary>
        /// The value is read with the invariant culture, so '.' is the decimal separator as in
        /// command parameters.
        /// </summary>
        public static double GetDefDouble(string def)
        {
            return double.Parse(DefinesDictionary[def], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// IgnoreCase lets script text name members in any case. The field is public and not
        /// readonly, so changing it changes every member lookup below.
        /// </summary>
        public static BindingFlags GetMethodBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;


        /// <summary>
        /// Static, so the open tag is shared by all readers; GetCommand sets it when a code block
        /// starts.
        /// </summary>
        private static string _runCodeOpenTag = null;
        private static string _runCodeCloseTag = null;

        /// <summary>
        /// Code block markers are lines starting with "///", e.g. "/// &lt;RunXCode&gt;" and "///
        /// &lt;/RunXCode&gt;"; the name between Run and Code contains no white space.
        /// </summary>
        private static Regex _runCodeOpen = new Regex(@"^\s*///\s*<Run([^\s]+)Code>.*$", RegexOptions.Compiled | RegexOptions.Singleline);
        private static Regex _runCodeClose = new Regex(@"^\s*///\s*</Run([^\s]+)Code>.*$", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// The extension, with its dot, of script files passed whole to a script engine, and the
        /// engine name put into CommandReader.ScriptCode.
        /// </summary>
        public static KeyValuePair<string, string> ExtendedScriptFile = new KeyValuePair<string, string>(".py", "IronPython");
        /// <summary>
        /// Uses the default case-sensitive string comparer, so "#ifdef debug" does not see "#define
        /// DEBUG".
        /// </summary>
        private static readonly Dictionary<string, string> DefinesDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Splits one command into a dictionary with case-insensitive keys. A call "obj.F(a:1,
        /// b:2)" gives Func "obj.F" plus entries a and b; a read "obj.P" gives PropField; a write
        /// "obj.P = 5" also adds PropFieldValue "5". Values stay strings, except that inner calls
        /// and unquoted member paths become nested dictionaries and a repeated name becomes an
        /// object[]. On a format error it returns null and sets errMsg.
        /// </summary>
        public static Dictionary<string, object> GetMethodDict(string command, out string errMsg, out bool hideCmd)
        {
            hideCmd = false;
            errMsg = null;
            var commandDict = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            var firstOpenBracketIndex = command.FirstIndexOfBeforeOpenClose(OpenBracket, QuotationMarks, QuotationMarks);
            var lastCloseBracketIndex = command.LastIndexOfAfterOpenClose(CloseBracket, QuotationMarks, QuotationMarks);

            // An '=' outside quotes, or no brackets at all, makes this a member access even when
            // brackets appear after the '='.
            if (command.FirstIndexOfBeforeOpenClose(PropFieldValSeperator, QuotationMarks, QuotationMarks) != -1 || (firstOpenBracketIndex == -1 && lastCloseBracketIndex == -1))
            {
                var keyValPairStrings = command.Split(PropFieldValSeperator);
                // White space is removed from the member name, so "obj . P" becomes "obj.P".
                if (keyValPairStrings.Length == 1)
                {
                    // Property or Field Get Access
                    commandDict.Add(PropFieldStr, command.RemoveWhitespaces());
                }
                else
                {
                    // Property or Field Set Access
                    commandDict.Add(PropFieldStr, keyValPairStrings[0].RemoveWhitespaces());

                    var valStr = keyValPairStrings[1].Trim();
                    if (valStr.Length == 0)
                    {
                        errMsg = "Missing Value for property " + keyValPairStrings[0];
                        return null;
                    }
                    commandDict.Add(PropFieldValueStr, valStr);
                }
            }
            else
            {
                // Only one of the two brackets found outside quotes is an error, e.g. "obj.F(a:1".
                if (firstOpenBracketIndex == -1 || lastCloseBracketIndex == -1)
                {
                    errMsg = "Missing bracket of parameter body";
                    return null;
                }
                commandDict.Add(FuncStr, command.Substring(0, firstOpenBracketIndex).RemoveWhitespaces());

                int startSubString = firstOpenBracketIndex + 1;
                string paraName = null;
                object paraVal = null;

                bool quotationMarkOpen = false;
                char quotationMarkChar = ' ';

                // Only the closing bracket may end the command; e.g. "obj.F(a:1) x" fails.
                if (command.Length > (lastCloseBracketIndex + 1))
                {
                    errMsg = "Unexpected characters after last bracket: " + command.Substring(lastCloseBracketIndex + 1);
                    return null;
                }
                // Scans from just after the first '(' up to and including the last ')', so the
                // final ')' closes the last parameter. paraName and paraVal are filled on their
                // own and stored as a pair as soon as both are set.
                for (int charIndex = startSubString; charIndex <= lastCloseBracketIndex; charIndex++)
                {
                    var currentChar = command[charIndex];
                    // An opening quote remembers which mark opened it, so only the same mark
                    // closes it, and ':', ',', '(' and ')' inside are plain text.
                    if (!quotationMarkOpen && QuotationMarks.Any(quotMark =>
                    {
                        if (quotMark == currentChar)
                        {
                            quotationMarkChar = currentChar;
                            return true;
                        }
                        return false;
                    }))
                    {
                        quotationMarkOpen = true;
                    }
                    // SpezialFall: Zwischenklammer oder Komma innerhalb einer Value-String
                    else if (quotationMarkOpen && currentChar == quotationMarkChar)
                    {
                        quotationMarkOpen = false;
                    }
                    else if (!quotationMarkOpen)
                    {
                        // The name is everything since the last separator with white space
                        // removed, e.g. " a :" gives "a"; a ':' with nothing before it is an
                        // error.
                        if (currentChar == NameValueSeparator)
                        {
                            paraName = command.Substring(startSubString, charIndex - startSubString).RemoveWhitespaces();
                            if (paraName == "")
                            {
                                errMsg = "Missing parameter name";
                                return null;
                            }
                            startSubString = charIndex + 1;
                        }
                        else if ((currentChar == ParameterSeparator) || (currentChar == CloseBracket))
                        {
                            // parameter value string may be empty for attribute or method without parameters ()
                            var paraValues = command.Substring(startSubString, charIndex - startSubString).Trim();
                            // Empty values are skipped: in "obj.F()" the final ')' adds nothing,
                            // while in "f(a:)" the name stays set and fails the check after the
                            // loop.
                            if (paraValues.Length == 0)
                            {
                                continue;
                            }
                            char quotationMark;
                            // Quoted values keep their quotes for ParseParameter to strip, and a
                            // doubled mark inside stands for one; e.g. the quoted text a""b
                            // becomes a"b, still inside its outer quotes.
                            if (paraValues.SurroundedByQuotationMarks(out quotationMark))
                            {
                                if (paraValues.Length > 2)
                                {
                                    var doubleQuotationMark = new string(quotationMark, 2);
                                    if (paraValues.Contains(doubleQuotationMark))
                                    {
                                        paraVal = $"{quotationMark}{paraValues.Substring(1, paraValues.Length-2).Replace(doubleQuotationMark,new string(quotationMark, 1))}{quotationMark}";
                                    }
                                    else
                                    {
                                        paraVal = paraValues;
                                    }
                                }
                                else
                                {
                                    paraVal = paraValues;
                                }
                            }
                            else
                            {
                                if (charIndex > startSubString)
                                {

                                    var paraValue = command.Substring(startSubString, charIndex - startSubString).RemoveWhitespaces();

                                    var dotIndex = paraValue.IndexOf(DecimalPoint);
                                    // A value containing a '.' that cannot start a number is taken
                                    // as a member path and parsed recursively; e.g. dev.Value
                                    // becomes a dictionary with PropField "dev.Value", while 1.5
                                    // stays the string "1.5".
                                    if (!paraValue[0].IsValidNumericStart() && dotIndex != -1)
                                    {
                                        paraVal = GetMethodDict(paraValue, out errMsg, out var innerHideCmd);
                                        hideCmd |= innerHideCmd;
                                        if (paraVal == null)
                                        {
                                            errMsg = (errMsg == null) ? "Error at method parse" : errMsg + "|Error at method parse";
                                            return null;
                                        }
                                    }
                                    else
                                    {
                                        paraVal = paraValue;
                                        if (paraValue == "")
                                        {
                                            errMsg = "Missing parameter value";
                                            return null;
                                        }
                                    }


                                }
                            }
                            startSubString = charIndex + 1;
                        }
                        else if (currentChar == OpenBracket)
                        {
                            // A '(' outside quotes starts an inner call. The loop steps through
                            // successive ')' and '(' until no '(' lies before the current ')',
                            // which finds the matching close; e.g. for g(b:h(c:1)) it passes h's
                            // brackets and stops at g's ')'. The text from the start of the
                            // parameter to that ')' is then parsed recursively.
                            int nextOpenBracketIndex = charIndex;
                            int nextCloseBracketIndex = charIndex;
                            do
                            {
                                nextCloseBracketIndex = command.IndexOf(CloseBracket, nextCloseBracketIndex + 1);
                                nextOpenBracketIndex = command.IndexOf(OpenBracket, nextOpenBracketIndex + 1);
                            } while (nextOpenBracketIndex != -1 && nextOpenBracketIndex < nextCloseBracketIndex);
                            charIndex = nextCloseBracketIndex;
                            if (charIndex == -1)
                            {
                                errMsg = "Missing inner methods bracket";
                                return null;
                            }
                            paraVal = GetMethodDict(command.Substring(startSubString, charIndex - startSubString + 1), out errMsg, out var innerHideCmd);
                            hideCmd |= innerHideCmd;
                            if (paraVal == null)
                            {
                                errMsg = errMsg == null ? "Error at recursive method parse" : errMsg + "|Error at recursive method parse";
                                return null;
                            }
                            // Skips the character after the inner ')', expected to be ',' or the
                            // outer ')', so the next value starts after it.
                            charIndex++;

                            startSubString = charIndex + 1;
                        }
                    }

                    // Stores the finished pair. A second value for the same name turns the entry
                    // into a list, e.g. f(a:1, a:2) gives a the values "1" and "2".
                    if (!(paraName == null || paraVal == null))
                    {
                        if (commandDict.TryGetValue(paraName, out var val))
                        {
                            List<object> list = val as List<object>;
                            if (list == null)
                            {
                                list =
                                    new List<object>()
                                    {
                                        val,paraVal
                                    };
                            }
                            else
                            {
                                list.Add(paraVal);
                            }
                            commandDict[paraName] = list;
                        }
                        else
                        {
                            commandDict.Add(paraName, paraVal);
                        }
                        paraName = null;
                        paraVal = null;

                    }

                }

                // Lists of repeated values are turned into object[] before the result is returned.
                var listKeyValPairArray = commandDict.Where(kv => kv.Value is List<object>).Select(kv => kv.Key).ToArray();
                foreach (var listKeyVal in listKeyValPairArray)
                {
                    commandDict[listKeyVal] = ((List<object>)commandDict[listKeyVal]).ToArray();
                }


                // A name without a value, or a value without a name, is an error; e.g. f(1) has no
                // name and f(a:) has no value.
                if (paraName != null | paraVal != null)
                {
                    errMsg = "Missing parameter name or value";
                    return null;
                }
            }
            // HideCmd is taken out so it is never passed on as a parameter; nested results have
            // already ORed their own flag into hideCmd.
            if (!commandDict.ContainsKey(hideCmdStr))
            {
                return commandDict;
            }
            string hideCmdVal = (string)commandDict[hideCmdStr];
            commandDict.Remove(hideCmdStr);
            hideCmd |= (string.Compare(hideCmdVal, "1", StringComparison.OrdinalIgnoreCase) == 0)
                || (string.Compare(hideCmdVal, "true", StringComparison.OrdinalIgnoreCase) == 0);
            return commandDict;
        }

        /// <summary>
        /// Splits "obj.Member" at '.' into the table key and the member name, and replaces
        /// methodName with the member part; anything after a second '.' is dropped. It fails, with
        /// execObj null, when there is no '.' or the key is not in objDict.
        /// </summary>
        private static bool FindClass(Dictionary<string, ObjectContainer> objDict, ref string methodName, out ObjectContainer execObj)
        {
            var splitStrings = methodName.Split(ObjMembSeperator);
            if (splitStrings.Length <= 1)
            {
                execObj = null;
                return false;
            }
            methodName = splitStrings[1];
            var objectName = splitStrings[0];
            if (!objDict.ContainsKey(objectName))
            {
                execObj = null;
                return false;
            }
            execObj = objDict[objectName];
            return true;
        }



        /// <summary>
        /// Walks up the hierarchy of <paramref name="objectType"/> and returns the name (without generic suffix)
        /// of the last type before <list type="MarshalByRefObject">MarshalByRefObject</list>, <list type="Object">Object</list>,
        /// Component or one of <paramref name="hierTypeStop"/>.
        /// </summary>
        public static string GetBaseClassName(Type objectType, Type[] hierTypeStop)
        {
            var cancelTypes = new List<Type>
            {
                typeof(MarshalByRefObject),
                typeof(object),
                typeof(System.ComponentModel.Component)
            };
            cancelTypes.AddRange(hierTypeStop);

            Type baseType;
            do
            {
                if (objectType == null)
                {
                    return null;
                }
                string baseName = objectType.Name.Split(GenTypeSeperator)[0];
                // Returns the current name once its base type is a stop type; e.g. for Foo`1 : Bar
                // : Object the walk gives "Bar". For a type whose base is null, such as Object
                // itself or an interface, the next step meets null and returns null.
                var isAtTypeAlready = cancelTypes.Contains((baseType = objectType.BaseType));
                objectType = baseType;
                if (isAtTypeAlready)
                {
                    return baseName;
                }
            } while (true);
        }

        /// <summary>
        /// Make a filter, where all equally named methods match method attribute names with command attribute names
        /// </summary>
        private static MethodInfo FindAmbig(string methodName, Dictionary<string, object> methodDict, Type objectType)
        {
            // Counts the method's arguments as the entries that are not reserved: keys starting
            // with "Return" in any case, or naming a SpecialKeys member such as Func or Sleep.
            // Example: Func, x, y and Sleep give 2, so only an overload named methodName with
            // exactly two parameters called x and y matches; the keys ignore case, so parameter
            // names match in any case. Returns null when no overload fits, and the first match
            // when several do.
            int pCount = methodDict.Count;
            var specKeys = methodDict.Where(
                x => x.Key.StartsWith(ReturnStr, true, null) || Enum.TryParse(x.Key, true, out SpecialKeys _)
                );
            pCount -= specKeys.Count();
            var methodsFiltered1 = objectType.GetMethods(GetMethodBindingFlags).Where(mi => string.Equals(mi.Name, methodName, StringComparison.OrdinalIgnoreCase));

            // Constructors are not return as members.
            IEnumerable<MethodInfo> methodsFiltered2;
            if (pCount == 0)
            {
                methodsFiltered2 = methodsFiltered1.Where(mi => mi.GetParameters().Length == 0);
            }
            else
            {
                methodsFiltered2 = methodsFiltered1
                   .Select(mi => new { mi, pi = mi.GetParameters() })
                   .Where(b => b.pi.Length == pCount)
                   .Where(b => b.pi.All(p => methodDict.ContainsKey(p.Name)))
                   .Select(b => b.mi);
            }

            return methodsFiltered2.FirstOrDefault();
        }

        /// <summary>
        /// Flattens the templates of every entry whose container and Tag are non-null; the sequence
        /// is lazy, so members are read only when it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetAutoCompleteStrings(IEnumerable<KeyValuePair<string, ObjectContainer>> objects, Type[] hierTypeStop)
        {
            return objects
                .Where(o => o.Value != null && o.Value.Tag != null)
                .Select(o =>
                {
                    return o.GetCommands(hierTypeStop);
                })
                .SelectMany(commands => commands);
        }

        /// <summary>
        /// Find the <list type="paramref">MemberInfo</list> of a fitting method or object attribute
        /// </summary>
        public static MemberInfo TryGetMemberInfo(this Dictionary<string, ObjectContainer> objDict, Dictionary<string, object> methodDict, out ObjectContainer execObj)
        {
            // Resolves a dictionary from GetMethodDict to a member of the named object. For calls,
            // GetMethod returns null when nothing matches and throws AmbiguousMatchException when
            // several overloads share the name; only in that case does FindAmbig choose by
            // parameter names.
            if (methodDict.TryGetValue(FuncStr, out var funcVal)) //is method
            {
                string methodName = (string)funcVal;
                if (!FindClass(objDict, ref methodName, out execObj))
                {
                    return null;
                }

                // A Tag that is itself a Type is searched directly; any other Tag is searched by
                // its runtime type.
                Type objectType = execObj.Tag as Type ?? execObj.Tag.GetType();
                try
                {
                    return objectType.GetMethod(methodName, GetMethodBindingFlags);
                }
                catch
                {
                    return FindAmbig(methodName, methodDict, objectType);
                }
            }
            else //no method, so it is a property or field
            {
                var fieldName = (string)methodDict[PropFieldStr];
                if (!FindClass(objDict, ref fieldName, out execObj))
                {
                    return null;
                }
                var objectType = execObj.Tag as Type ?? execObj.Tag.GetType();

                try
                {
                    // Fields are tried before properties, so a field wins when both names match; a
                    // lookup that throws gives null instead of an exception.
                    var fi = objectType.GetField(fieldName, GetMethodBindingFlags);

                    if (fi != null)
                    {
                        return fi;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    return objectType.GetProperty(fieldName, GetMethodBindingFlags);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Builds command templates in the syntax GetMethodDict reads, with the values left blank.
        /// E.g. a method Move(int x, int y) on entry "axis" gives "axis.Move(x:,y:);", a readable
        /// property gives "axis.P;" and a writable one also "axis.P=;"; fields always get both
        /// forms.
        /// </summary>
        public static string[] GetCommands(this KeyValuePair<string, ObjectContainer> execObj, Type[] hierTypeStop)
        {
            var autoCompleteCommands = new List<string>();


            var objectType = (execObj.Value.Tag as Type) ?? execObj.Value.Tag.GetType();
            var objName = execObj.Key;
            foreach (var member in objectType.GetMembers(GetMethodBindingFlags))
            {
                var n = member.Name;
                switch (member.MemberType)
                {
                    case MemberTypes.Method:
                        // IsSpecialName skips property and event accessors and operator methods,
                        // so accessors appear only through their property entries.
                        if (!(member is MethodInfo mi) || mi.IsSpecialName) { break; }
                        var parameterInfo = mi.GetParameters();

                        var pn = string.Empty;
                        foreach (var p in parameterInfo)
                        {
                            if (pn != string.Empty)
                            {
                                pn += ParameterSeparator;
                            }
                            pn += p.Name + NameValueSeparator;
                        }
                        autoCompleteCommands.Add(objName + ObjMembSeperator + n + "(" + pn + ")" + CommandTerminator);
                        break;

                    case MemberTypes.Property:
                        if (!(member is PropertyInfo pi)) { break; }
                        if (pi.CanRead)
                        {
                            autoCompleteCommands.Add(objName + ObjMembSeperator + n + CommandTerminator);
                        }
                        if (pi.CanWrite)
                        {
                            autoCompleteCommands.Add(objName + ObjMembSeperator + n + PropFieldValSeperator + CommandTerminator);
                        }
                        break;

                    case MemberTypes.Field:
                        if (!(member is FieldInfo fi)) { break; }
                        autoCompleteCommands.Add(objName + ObjMembSeperator + n + CommandTerminator);
                        autoCompleteCommands.Add(objName + ObjMembSeperator + n +  PropFieldValSeperator+ CommandTerminator);

                        break;

                }
            }
            return autoCompleteCommands.ToArray();
        }




        /// <summary>
        /// Parses values. Method overhead for NumberStyles HexNumber
        /// </summary>
        /// <param name="paraType">Type of value or return object</param>
        /// <param name="paraValue">Value</param>
        /// <returns>Return of the "parsed parameter" as object</returns>
        public static object ParseParameter(Type paraType, string paraValue, out string error)
        {
            // Converts one parameter string to paraType, trying in order: empty text, a "0x"
            // prefix, enums, quoted strings, object, then the type's static Parse. error is empty
            // on success; on failure the result is null, except when there is no Parse method,
            // where the raw text comes back with an error. Empty text gives string.Empty whatever
            // paraType is.
            if (string.Empty == paraValue)
            {
                error = "";
                return string.Empty;
            }

            // Hex: a type with Parse(string, NumberStyles) parses the digits after "0x", e.g.
            // "0x1F" for int gives 31; other types get a long when the text ends in L, e.g.
            // "0xFFL" gives 255L, and an int otherwise. Exceptions on this path are not caught
            // here.
            if (paraValue.StartsWith("0x"))
            {
                error = "";
                var parseMethod = paraType.GetMethod("Parse", new[] { typeof(string), typeof(NumberStyles) }); // there is no Parse(string,NumberStyles) for char ...
                if (parseMethod != null)
                {
                    return parseMethod.Invoke(null, new object[] { paraValue.Substring(2), NumberStyles.AllowHexSpecifier });
                }
                return paraValue.EndsWith("L", StringComparison.OrdinalIgnoreCase) ? long.Parse(paraValue.Substring(2, paraValue.Length - 3), NumberStyles.AllowHexSpecifier) : int.Parse(paraValue.Substring(2), NumberStyles.AllowHexSpecifier);
            }

            if (paraType.BaseType == typeof(Enum))
            {
                // Only the text after the last '.' names the member, so both Red and Color.Red are
                // accepted; surrounding quotes are removed first.
                var paraValueSplit = paraValue.Split('.');
                var paraValueStr = paraValueSplit[paraValueSplit.Length - 1].Trim();
                if (paraValueStr.SurroundedByQuotationMarks(out var quotationMark))
                {
                    paraValueStr = paraValueStr.TrimQuotAndWhiteSpaces(quotationMark);
                }
                var success = paraValueStr.TryParseEnum(new[] { paraType }, out var result, true);
                error = success
                        ? ""
                        : $"Couldn't parse enum value {paraValueStr} to type {paraType}, will return null.";
                return success ? result : null;
            }

            // Quoted text for string is unwrapped. Unquoted text for string falls through to the
            // Parse lookup below, finds no string.Parse(string), and comes back unchanged with an
            // "Unable to parse" error.
            if (paraType == typeof(string) && (paraValue.SurroundedByQuotationMarks(out var quotChar)))
            {
                error = "";
                return paraValue.TrimQuotAndWhiteSpaces(quotChar);
            }
            // For object the type is inferred: quoted text gives a string, true or false a bool,
            // text with '.' a double read with the invariant culture, a trailing L a long, and
            // anything else an int; e.g. "2.5" gives 2.5, "7L" gives 7L and "7" gives 7. Text that
            // cannot start a number gives null.
            if (paraType == typeof(object))
            {
                if (paraValue.SurroundedByQuotationMarks(out var qulChar))
                {
                    error = "";
                    return paraValue.TrimQuotAndWhiteSpaces(qulChar);
                }
                if (bool.TryParse(paraValue, out var boolValue))
                {
                    error = "";
                    return boolValue;
                }
                if (!paraValue[0].IsValidNumericStart()) //Generic object parfing is only supported for numeric or bool types
                {

                    error = $"Parsing to object/dynamic is currently only supported for numeric (double or int or long), bool or string types. Will return null.";
                    return null;
                }

                error = "";
                return paraValue.Contains(DecimalPoint)
                    ? (object)double.Parse(paraValue, CultureInfo.InvariantCulture)
                    : (paraValue.EndsWith("L", StringComparison.OrdinalIgnoreCase)
                        ? (object)long.Parse(paraValue.Substring(0, paraValue.Length - 1))
                        : int.Parse(paraValue)
                );

            }
            // Any other type needs a public static Parse(string); without one the raw text is
            // returned along with an error.
            var method = paraType.GetMethod("Parse", new[] { typeof(string) }); // there is no Parse(string,NumberStyles) for char ...
            if (method == null)
            {
                error = "Unable to parse: " + paraValue;
                return paraValue;
            }
            try
            {
                if (paraType.IsDiscrete())
                {
                    paraValue = paraValue.RemoveIntegralSuffixes();
                }
                error = "";
                // Numbers are read with the invariant culture, so '.' is their decimal point.
                var invariantParse = paraType.IsPrimitive ? paraType.GetMethod("Parse", new[] { typeof(string), typeof(IFormatProvider) }) : null;
                // Primitive types with a Parse(string, IFormatProvider) overload use the invariant
                // culture, e.g. "1.5" for double gives 1.5 on any machine; decimal is not
                // primitive and goes through Parse(string) with the current culture.
                return invariantParse != null
                    ? invariantParse.Invoke(null, new object[] { paraValue, CultureInfo.InvariantCulture })
                    : method.Invoke(null, new object[] { paraValue });
            }
            catch (Exception ex)
            {
                // Any exception from the parse, such as a FormatException wrapped by Invoke,
                // becomes a null result with an error text.
                error = "Parser exception, will return null: " + ex.Message;
                return null;
            }
        }
    }
}
