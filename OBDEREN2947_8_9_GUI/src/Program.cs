using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OBDEREN.Common.Utils;
using OBDEREN.Testbench;

namespace OBDEREN2947_8_9_GUI
{
    public static class Program
    {
        /// <summary>
        /// The program's name selects the derivative and its variant (OBDEREN2947-65.exe: OBDEREN2947,
        /// variant 65). The arguments are Name=Value pairs of TbBase.Parameters, e.g.
        /// TestbenchType="Tba&lt;OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949&gt;"
        /// Exec="Tb.AutoConnect=false;" EnableExpert=true; without TestbenchType the bench for the
        /// factory default sketch (DC590B) is used.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // Compatible text rendering stays on: Mono draws the multimeters' flat labels only with it.
            Application.EnableVisualStyles();
            var icNameArray = NameParts(Application.ExecutablePath);
            // A restart item closes the form with the arguments to start again with.
            while (args != null)
            {
                var testbench = TbBase.Create(BenchArguments(icNameArray[0], args));
                ObjectContainerStr<string>[] restartArgs;
                using (var form = new FormMain(testbench, icNameArray[0], icNameArray))
                {
                    Application.Run(form);
                    restartArgs = form.RestartArgs;
                }
                if (testbench.ComB != null) testbench.CleanUp();
                args = restartArgs == null ? null : RestartArguments(args, restartArgs);
            }
        }

        /// <summary>
        /// The program's file name without extension, split at '.' and '-'.
        /// </summary>
        public static string[] NameParts(string programPath)
        {
            return Path.GetFileNameWithoutExtension(programPath).Split('.', '-');
        }

        /// <summary>
        /// The arguments, with the DC590B bench of the derivative added when they name no bench.
        /// </summary>
        public static string[] BenchArguments(string strDev, string[] args)
        {
            if (args.Any(a => TbBase.ParameterOf(a) == TbBase.Parameters.TESTBENCH_TYPE)) return args;
            var board = string.Equals(strDev, "OBDEREN2949", StringComparison.OrdinalIgnoreCase) ? "DC2732A_OBDEREN2949" : "BoardBaseDemo_OBDEREN2947_8_9";
            return args.Concat(new[] { "TestbenchType=Tba<OBDEREN2947_8_9, ComDC590, " + board + ">" }).ToArray();
        }

        /// <summary>
        /// The arguments to restart with: no restart arguments keep the current ones; otherwise each
        /// restart argument replaces the current arguments of its parameter (an empty one removes them).
        /// </summary>
        public static string[] RestartArguments(string[] args, ObjectContainerStr<string>[] restartArgs)
        {
            if (restartArgs.Length == 0) return args;
            var replaced = restartArgs.Select(r => (TbBase.Parameters)Enum.Parse(typeof(TbBase.Parameters), r.Tag)).ToArray();
            return args.Where(a => !replaced.Contains(TbBase.ParameterOf(a)))
                .Concat(restartArgs.Select(r => r.ToString()).Where(a => a.Length > 0))
                .ToArray();
        }
    }
}
