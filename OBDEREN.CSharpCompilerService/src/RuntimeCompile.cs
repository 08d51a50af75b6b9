using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using OBDEREN.Common;
using OBDEREN.Common.Utils;
using Mono.CSharp;

namespace OBDEREN.CSharpCompilerService
{
    /// <summary>
    /// Static, process-wide compiler session: usings, referenced assemblies, session variables and
    /// the hand-off delegates are shared by every caller, so compile calls must not overlap.
    /// </summary>
    public static class RuntimeCompile
    {
        /// <summary>
        /// One evaluator for the whole process; declarations and usings evaluated earlier stay
        /// visible to later snippets.
        /// </summary>
        private static readonly Evaluator Eval;

        /// <summary>
        /// All compiler output and this class's own messages accumulate here until
        /// GetCompilerMessages clears it.
        /// </summary>
        private static readonly StringWriter MessageStringWriter;

        #region Action Delegate
        private const string ActionTemplCodeTag = "<!CODE>";

        /// <summary>
        /// The snippet is wrapped in a lambda and only assigned, not run, e.g.
        /// "Console.WriteLine(1)" becomes "RuntimeCompile.Dlgt = () =&gt; { Console.WriteLine(1);
        /// };". A trailing semicolon in the snippet only adds an empty statement.
        /// </summary>
        private const string ActionTempl =
            "RuntimeCompile.Dlgt = () => { "
          + ActionTemplCodeTag
          + "; };";
        #endregion

        static RuntimeCompile()
        {
            var prop = new CompilerSettings();
            MessageStringWriter = new StringWriter();
            var repPrint = new StreamReportPrinter(MessageStringWriter);
            var context = new CompilerContext(prop, repPrint);
            Eval = new Evaluator(context);
        }

        /// <summary>
        /// Set from inside evaluated code; this is how compiled lambdas are handed back to the
        /// host.
        /// </summary>
        public static Action<object> DlgtObj { get; set; }
        public static Action Dlgt { get; set; }

        private static string _userDefinedUsings =
@"
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using OBDEREN.Observables;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using OBDEREN.Common;
using OBDEREN.Common.Utils;
using OBDEREN.ComInterfaces;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using OBDEREN.MixedSignalBoards;
using OBDEREN.ComInterfaces.Munduino;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Background;
";

        /// <summary>
        /// Entries may be separated by line breaks or ";", so the ";" after one name is accepted.
        /// </summary>
        private static string _userDefinedAssemblies =
@"
OBDEREN.ComInterfaces.dll
OBDEREN.Testbench.TbOBDEREN2947_8_9.dll;
OBDEREN.Testbench.dll
OBDEREN.Observables.dll
OBDEREN.Common.dll
OBDEREN.MixedSignalBoards.dll
OBDEREN.MixedSignalDevices.dll
";

        /// <summary>
        /// All three start true so the first CompilerInit loads assemblies, usings and the init
        /// script.
        /// </summary>
        private static bool _userDefinedUsingsChanged = true;
        private static bool _userDefinedAssmsChanged = true;
        private static bool _tbRefChanged = true;

        private static string _initString;

        /// <summary>
        /// Custom usings for compiler
        /// </summary>
        public static string UserDefinedUsings
        {
            get { return _userDefinedUsings; }
            set
            {
                _userDefinedUsings = value;
                _userDefinedUsingsChanged = true;
            }
        }

        private static object _tbRef;
        public static object RefObject
        {
            get {             
                return _tbRef;

            }
            set
            {
                _tbRef = value;
                _tbRefChanged = true;
            }
        }
        /// <summary>
        /// Get a collection of compiler usings statements
        /// </summary>
        public static string LoadedUsings
        {
            get
            {
                try
                {
                    return Eval.GetUsing();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Add assembly to evaluator with Evaluator.ReferenceAssembly(Assembly)
        /// </summary>
        private static readonly List<Assembly> ListOfLoadedAssemblies = new List<Assembly>();

        /// <summary>
        /// Obtain a collection of compiler assemblies added with Evaluator.ReferenceAssembly(Assembly)
        /// </summary>
        public static string LoadedAssemblies
        {
            get
            {
                // Joins simple names (no version or key) one per line; the empty seed keeps the
                // first line from starting with a line break.
                return LoadedAssembliesList.Aggregate("",
                                  (result, next) =>
                                      string.IsNullOrWhiteSpace(result) ? GetAssemblySimpleName(next) : result + Environment.NewLine + GetAssemblySimpleName(next));
            }
        }
        /// <summary>
        /// UserDefinedAssemblies, List of assembly names e.g. "OBDEREN.Common.dll" which will be referenced from the cs evaluator in addition to the host app domain assemblies
        /// </summary>
        public static string UserDefinedAssemblies
        {
            get
            {
                // Returns the split and re-joined list, not the raw text that was set.
                return UserDefinedAssembliesEnum.Aggregate("",
                                  (result, next) =>
                                      string.IsNullOrWhiteSpace(result) ? next : result + Environment.NewLine + next);
            }
            set
            {
                _userDefinedAssemblies = value;
                _userDefinedAssmsChanged = true;
            }
        }

        /// <summary>
        /// Userdefined Assemblies as Enumeratable. e.g. eumerate with foreach
        /// </summary>
        public static IEnumerable<string> UserDefinedAssembliesEnum
        {
            get
            {
                // Blank lines and empty entries are dropped; surrounding spaces are kept as part
                // of the name.
                return _userDefinedAssemblies.Split(new[] { "\r\n", "\n", ";" }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// C Sharp Code formatted with line numbers for debugging
        /// </summary>
        public static string CSCodeWithLineNo => CSCode.AddLineNumbers(1);

        /// <summary>
        /// Error Messages and output strings produced by compiler created with StreamReportPrinter.
        /// You need to clear the stream after reading it
        /// </summary>
        public static string Messages
        {
            get
            {
                // Reading does not clear; use GetCompilerMessages to read and reset.
                MessageStringWriter.Flush();
                return MessageStringWriter.ToString();
            }
        }

        /// <summary>
        /// Get global variable information from compiler
        /// </summary>
        public static string Variables => Eval.GetVars();

        /// <summary>
        /// Assemblies referenced by the compiler as enumeration
        /// </summary>
        public static IEnumerable<Assembly> LoadedAssembliesList => ListOfLoadedAssemblies.AsEnumerable();

        #region Actions
        /// <summary>
        /// CompileGeneral a general action (e.g. System.Console....) 
        /// </summary>
        /// <param name="input">An action statement</param>
        /// <param name="err"></param>
        /// <returns>An Action or NULL</returns>
        public static Action CompileToAction(string input, out bool err)
        {
            // err stays true on every early return; only a fully built delegate clears it.
            err = true;
            if (!CompilerInit()) return null;
            CSCode = ActionTempl.Replace(ActionTemplCodeTag, input);
            // Cleared first so a delegate from an earlier compile is never returned when this one
            // fails.
            Dlgt = null;
            bool result;
            // A non-null return means Evaluate saw incomplete input; a produced result value is
            // also treated as failure.
            if (Eval.Evaluate(CSCode, out _, out result) != null || result)
            {
                MessageStringWriter.WriteLine("Error: parsing failed!");
                return null;
            }
            

            // Compile errors are reported to the message writer and leave Dlgt unassigned, so this
            // is the check that catches them.
            if (Dlgt == null)
            {
                MessageStringWriter.WriteLine("Error: failed to get action delegate");
                return null;
            }
            err = false;
            return Dlgt;
        }
        #endregion

        public static string CSCode { get; private set; }

        /// <summary>
        /// Outputs the compiler messages as string and clears them for the next compiler action
        /// </summary>
        /// <returns></returns>
        public static string GetCompilerMessages()
        {
            MessageStringWriter.Flush();
            var ret = MessageStringWriter.ToString();

            MessageStringWriter.GetStringBuilder().Clear();
            return ret;
        }

        /// <summary>
        /// Checks if the developer has added new usings or changed tb->Testbench reference before using the compiler
        /// </summary>
        /// <returns></returns>
        public static bool CompilerInit()
        {
            // Assemblies must be referenced before the usings are evaluated, and both before the
            // init script, which can use their types.
            if (_userDefinedAssmsChanged)
            {
                // Cleared before loading, so a failure while loading is not retried. Assemblies
                // are only ever added, never removed.
                _userDefinedAssmsChanged = false;
                LoadAssemblies();
            }

            if (_userDefinedUsingsChanged)
            {
                if (!LoadUserDefinedUsings())
                {
                    MessageStringWriter.WriteLine("Error: failed to evaluate usings!");
                    return false;
                }
                // Cleared only on success, so failed usings are evaluated again on the next call.
                _userDefinedUsingsChanged = false;
            }

            if(_initCompilerAppDomain == false)
            {
                InitCompilerAppDomain();
                _initCompilerAppDomain = true;
            }
            // The init script runs again only after RefObject is set; SetCompilerInitTemplate
            // alone does not trigger it.
            if (!_tbRefChanged)
            {
                return true;
            }
            // Once a reference has been set, both it and an init template are required.
            if (_tbRef == null || string.IsNullOrWhiteSpace(_initString))
            {
                MessageStringWriter.WriteLine("Error: Missing reference object or InitTemplate!");
                return false;
            }

            var success = false;
            DlgtObj = null;
            // Declares the session variable tbX and a lambda that stores its argument in it;
            // calling that lambda is how the host object gets into the evaluator session.
            if (
                Eval.Evaluate("object tbX = null;", out var error, out success) != null || success
                || Eval.Evaluate("RuntimeCompile.DlgtObj = (o) => { tbX = o; };", out error, out success) != null || success
                || DlgtObj == null)
            {
                MessageStringWriter.WriteLine("Error: Couldn't create init action!");
                return false;
            }
            DlgtObj(_tbRef);
            // _initString refers to the object as tbX (see SetCompilerInitTemplate).
            if (Eval.Evaluate(_initString, out error, out success) != null || success)
            {
                MessageStringWriter.WriteLine("Error: Couldn't execute init action!");
                return false;
            }
            // Left true on failure, so initialisation is attempted again on the next call.
            _tbRefChanged = false;
            return true;
        }
        static bool _initCompilerAppDomain = false;
        /// <summary>
        /// The assignments run as evaluated code, so the values come from the evaluator's view of
        /// the current AppDomain.
        /// </summary>
        static private bool InitCompilerAppDomain()
        {
            var success = false;
            if (
                Eval.Evaluate("RuntimeCompile.CompilerAppDomain = AppDomain.CurrentDomain;", out var error, out success) != null || success
                ||    Eval.Evaluate("RuntimeCompile.CompilerAssemblies = AppDomain.CurrentDomain.GetAssemblies();", out error, out success) != null || success
               )
            {
                MessageStringWriter.WriteLine("Error: Couldn't get compiler AppDomain and Assemblies!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set an init template for the compiler with a Testbench or User-defined Reference Object
        /// e.g. "var engine = ((Testbench)tb).Engine;
        /// </summary>
        /// <param name="template">Template with replaced variables</param>
        /// <param name="refObjectTag">Tag which us to replace</param>
        /// <returns>true on success</returns>
        public static bool SetCompilerInitTemplate(string template, string refObjectTag)
        {
            // Ordinal search. An empty tag passes this check but makes Replace throw
            // ArgumentException.
            var loc = template.IndexOf(refObjectTag, StringComparison.Ordinal);
            if (loc == -1)
            {
                MessageStringWriter.WriteLine(
                    "Error: Couldn't find reference object tag {0} within template:",
                    refObjectTag);
                MessageStringWriter.WriteLine(template);
                return false;
            }

            // Every occurrence is replaced, e.g. "((Testbench)$TB$).Engine" with tag "$TB$"
            // becomes "((Testbench)tbX).Engine".
            _initString = template.Replace(refObjectTag, "tbX");
            return true;
        }

        
        /// <summary>
        /// Get a list of assemblies loaded by the compiler
        /// </summary>
        public static Assembly[] LoadedAssemblyArray => ListOfLoadedAssemblies.ToArray();


        /// <summary>
        /// These are assemblies which will be ignored by the compiler, e.g. to avoid ambiguous compiler errors
        /// </summary>
        public static IEnumerable<string> AssembliesExcludeFilter { get; set; }

        /// <summary>
        /// This is a exact list of assemblies which should be excluded when evaulating the host and user-defined compiled assemblies
        /// You can leave the extension ".dll" away.
        /// </summary>
        public static IEnumerable<string> AssembliesExcludeList { get; set; }

        /// <summary>
        /// private method to check assembly before using it in compiler
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        static private bool CheckAssembly(Assembly assembly)
        {
            // Same instance already referenced; no message is written for this case.
            if (ListOfLoadedAssemblies.Contains(assembly))
                return false;

            return CheckAssembly(GetAssemblySimpleName(assembly));
        }

        /// <summary>
        /// private method to check assembly string before referencing it in compiler. This includes a duplication check by going though assemby names
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <returns></returns>
        static private bool CheckAssembly(string assemblyName)
        {
            var result = true;

            // Case-insensitive strip of ".dll", so "Foo.DLL" and "Foo" are compared as the same
            // name.
            assemblyName = assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? assemblyName.Substring(0, assemblyName.Length - 4) : assemblyName;

            // check assembly with all added assemblies so far
            if (ListOfLoadedAssemblies.Any(a => assemblyName.Equals(GetAssemblySimpleName(a), StringComparison.OrdinalIgnoreCase)))
            {
                // Simple names are compared case-insensitively, so only the first assembly with a
                // given name is referenced.
                result = false;
            }
            // check if assembly is in exclude list
            else if (CheckAssembliesExcludeList(assemblyName))
            {
                result = false;
            }
            else if (CheckAssembliesExcludeFilter(assemblyName))
            {
                result = false;
            }

            if (!result)
                MessageStringWriter.WriteLine("CheckAssembly: Assembly " + assemblyName + " will be ignored.");
            return result;
        }

        /// <summary>
        /// private method toc heck if assembly is in the exclude list
        /// </summary>
        /// <param name="asm"></param>
        /// <returns></returns>
        static private bool CheckAssembliesExcludeList(string asm)
        {
            // Exact, case-sensitive match of the name with or without ".dll".
            return (AssembliesExcludeList != null) &&
                (
                 AssembliesExcludeList.Contains(asm) ||
                 AssembliesExcludeList.Contains(asm + @".dll")
                );
        }
        static private bool CheckAssembliesExcludeFilter(string asm)
        {
            // Case-sensitive substring match, e.g. filter "Test" also excludes
            // "OBDEREN.Testbench".
            return (AssembliesExcludeFilter != null) && AssembliesExcludeFilter.Any(asm.Contains);
        }

        /// <summary>
        /// Asseembly only name without ","
        /// </summary>
        /// <param name="asm"></param>
        /// <returns></returns>
        static private string GetAssemblySimpleName(Assembly asm)
        {
            var splitted = asm.FullName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (splitted.Length == 0) return null;
            return splitted[0];
        }

        /// <summary>
        /// if compiler is loaded via AppDomain this property gets the parent app domain
        /// </summary>
        public static AppDomain HostAppDomain => AppDomain.CurrentDomain;

        /// <summary>
        /// if compiler is loaded via AppDomain this property gets the assemblies in the host AppDomain
        /// </summary>
        public static Assembly[] HostAssemblies => AppDomain.CurrentDomain.GetAssemblies();

        /// <summary>
        /// if compiler is loaded via AppDomain this property gets the assemblies in the compiler AppDomain
        /// </summary>
        public static Assembly[] CompilerAssemblies { get; set; }

        /// <summary>
        /// if compiler is loaded via AppDomain this property gets the attributes of the compiler AppDomain
        /// </summary>
        public static AppDomain CompilerAppDomain { get; set; }

        /// <summary>
        /// Loads user defined assemblies, previously loaded assemblies will be skipped
        /// </summary>
        private static void LoadAssemblies()
        {
            // Directory of the core library, used as a second place to look for user-listed files.
            string CorDir = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? "";

            // check assemblies
            if (LoadHostDomainAssemblies)
            {
                // Host assemblies go first, so a user-listed file with the same simple name as an
                // already loaded assembly is skipped.
                foreach (var a in HostAssemblies.Where(CheckAssembly))
                {
                    RefAssemnbly(a);
                }
            }
            // Where is lazy: each name is checked after earlier ones were referenced, so a name
            // listed twice is loaded once.
            foreach (var aName in UserDefinedAssembliesEnum.Where(CheckAssembly))
            {
                var Path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, aName);
                var Path2 = Path.Combine(CorDir, aName);
                Assembly a;
                // Looked up in the application base directory, then the core library directory,
                // then as given (absolute or relative to the working directory). Names not found
                // are skipped without a message.
                if (File.Exists(Path1))
                    a = Assembly.LoadFile(Path1);
                else if (File.Exists(Path2))
                    a = Assembly.LoadFile(Path2);
                else if (File.Exists(aName))
                    a = Assembly.LoadFrom(aName);
                else continue;
                RefAssemnbly(a);

            }

            // The templates refer to RuntimeCompile, so this assembly has to be referenced.
            var currentAssembly = typeof(RuntimeCompile).Assembly;
            if (CheckAssembly(currentAssembly))
            {
                RefAssemnbly(currentAssembly);
            }
        }
        private static void _LoadAssemblies()
        {
            var assemblies2reference = _GetAssembliesList();

            foreach (var a in assemblies2reference)
            {
                if (!CheckAssembly(a)) continue;
                RefAssemnbly(a);
            }
        }

        private static Assembly[] _GetAssembliesList()
        {
            var assemblies2reference = new List<Assembly>();
            string CorDir = Path.GetDirectoryName(typeof(object).Assembly.Location) ?? "";

            // check assemblies
            if (LoadHostDomainAssemblies)
            {
                foreach (var a in HostAssemblies.Where(CheckAssembly))
                {
                    assemblies2reference.Add(a);
                }
            }
            foreach (var aName in UserDefinedAssembliesEnum.Where(CheckAssembly))
            {
                var Path1 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, aName);
                var Path2 = Path.Combine(CorDir, aName);
                Assembly a;
                if (File.Exists(Path1))
                    a = Assembly.LoadFile(Path1);
                else if (File.Exists(Path2))
                    a = Assembly.LoadFile(Path2);
                else if (File.Exists(aName))
                    a = Assembly.LoadFrom(aName);
                else continue;

                assemblies2reference.Add(a);
            }
            var currentAssembly = typeof(RuntimeCompile).Assembly;
            if (CheckAssembly(currentAssembly))
            {
                assemblies2reference.Add(currentAssembly);
            }

            return assemblies2reference.ToArray();
        }

        private static void RefAssemnbly(Assembly assemb)
        {
            // Recorded before referencing, so duplicate checks see it even if ReferenceAssembly
            // throws.
            ListOfLoadedAssemblies.Add(assemb);
            MessageStringWriter.WriteLine("Load Assembly: " + assemb);
            Eval.ReferenceAssembly(assemb);
        }

        public static bool LoadHostDomainAssemblies { get; set; } = true;
        /// <summary>
        /// Load usings from _userDefinedUsings current settings
        /// </summary>
        private static bool LoadUserDefinedUsings()
        {
            // Appended to the stored text, so UserDefinedUsings returns it afterwards. The
            // templates need this namespace to reach RuntimeCompile.
            if (!_userDefinedUsings.Contains("OBDEREN.CSharpCompilerService"))
                _userDefinedUsings += @"using OBDEREN.CSharpCompilerService;";
            // Any existing occurrence of "Visa" anywhere in the text suppresses this using.
            if (!_userDefinedUsings.Contains("Visa"))
                _userDefinedUsings += string.Format("using {0}.Visa;", "Keysight");

            var err = Eval.Evaluate(_userDefinedUsings, out var result, out var success);

            // Same success rule as the other Evaluate calls: complete input and no result value.
            return (err == null && !success);
        }
    }
}
