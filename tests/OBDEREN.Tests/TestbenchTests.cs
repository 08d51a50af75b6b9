using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Messaging;
using OBDEREN.Testbench;
using OBDEREN.Testbench.TbOBDEREN2947_8_9;
using Xunit;

// Benches share process-wide state (compiler session, defines, message buffer, background worker),
// so no two tests may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBDEREN.Tests
{
    /// <summary>The board stand-in of stubs/board, serving its pseudo terminal(s) while alive.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        public readonly string Port;
        public readonly string FpgaPort;

        public StandIn(string root, params string[] args)
        {
            var psi = new ProcessStartInfo(Path.Combine(root, "stubs", "board", "run"), string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The child process gets the environment without LD_PRELOAD, so a preload set for the
            // test process is not passed on to it.
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            _process = Process.Start(psi);
            string line;
            // Reading stops once Port is known, and FpgaPort as well when "--fpga" was passed, or
            // when stdout ends. For example, "OBDEREN2947 --proto munduino" stops after the first
            // "PORT " line.
            while ((Port == null || (FpgaPort == null && args.Contains("--fpga"))) && (line = _process.StandardOutput.ReadLine()) != null)
            {
                if (line.StartsWith("PORT ")) Port = line.Substring(5).Trim();
                if (line.StartsWith("FPGA ")) FpgaPort = line.Substring(5).Trim();
            }
            Assert.NotNull(Port);
        }

        public void Dispose()
        {
            // SIGTERM, so that the stand-in removes its /dev/ttyUSB links.
            if (!_process.HasExited) Process.Start("kill", "-TERM " + _process.Id)?.WaitForExit();
            // Waits at most 5 seconds and does not fail if the process is still running.
            _process.WaitForExit(5000);
        }
    }

    public class TestbenchTests
    {
        private static readonly string Root = RepoRoot();

        /// <summary>
        /// CallerFilePath fills in the compile-time path of this source file, so going up two
        /// directories from tests/OBDEREN.Tests gives the repository root.
        /// </summary>
        private static string RepoRoot([CallerFilePath] string path = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));

        private static string TempFile(string text)
        {
            // GetTempFileName creates an empty file with a unique name, which is then overwritten
            // with the text.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs the exec file as the GUI does and waits for ExecuteCommandsDoneEvent.</summary>
        private static List<ObsVal<object, object>> ExecuteCommands(TbBase tb)
        {
            var got = new List<ObsVal<object, object>>();
            var done = new ManualResetEventSlim();
            // Only messages stamped at or after this moment are kept, so older messages seen by
            // the subscriber are dropped.
            var start = DateTime.Now;
            tb.ExecuteCommandsDoneEvent += sender => done.Set();
            // The lock guards the list in case the subscriber is called from more than one thread.
            using (tb.Observable.Subscribe(m => { lock (got) if (m.Timestamp >= start) got.Add(m); }))
            {
                tb.ExecuteCommands(true);
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "ExecuteCommandsDoneEvent not raised");
                // The done event can fire while the background worker is still busy, so this waits
                // up to 5 seconds for it to go idle before the next step uses the bench.
                SpinWait.SpinUntil(() => !tb.BackgrWorker.IsBusy, 5000);
            }
            return got;
        }

        /// <summary>What the GUI does after Init (FormMain_Load); the derivative comes from its program name.</summary>
        private static OBDEREN2947_8_9 SetUpDevice(TbBase tb, string chip)
        {
            var device = (OBDEREN2947_8_9)tb.DeviceB;
            device.SetDerivative(chip);
            // Derivatives other than the 2949 only have command-return support switched off. The
            // 2949 gets an empty daisy chain and is placed off the top of the chain, and a DC590
            // interface gets a wakeup burst count equal to the chain length including the 2949.
            if (chip != "OBDEREN2949")
            {
                tb.ComB.HasCmdRetSupport = false;
                return device;
            }
            device.IsoDaisyChainLength68xx = 0;
            device.ConfigurePayloadGeneratorDirect(0xf, 0);
            device.Obderen2949OnTopOfIsoDaisyChain = false;
            if (tb.ComB is ComDC590 dc590) dc590.WakeupBurstCount = device.IsoDaisyChainLengthInclOBDEREN2949;
            return device;
        }

        [Theory]
        [InlineData("Tba<OBDEREN2947_8_9, ComDC590, BoardBaseDemo_OBDEREN2947_8_9>", "TbDC590OBDEREN2947_8_9", "OBDEREN2947", "dc590")]
        [InlineData("Tba<OBDEREN2947_8_9, ComMunduino, BoardBaseDemo_OBDEREN2947_8_9>", "TbMundOBDEREN2947_8_9", "OBDEREN2947", "munduino")]
        [InlineData("Tba<OBDEREN2947_8_9, ComMunduinoBinIF, BoardBaseDemo_OBDEREN2947_8_9>", "TbMundBinIFLTC2947_8_9", "OBDEREN2947", "binif")]
        [InlineData("Tba<OBDEREN2947_8_9, ComDC590, DC2732A_OBDEREN2949>", "TbDC590OBDEREN2949", "OBDEREN2949", "dc590")]
        [InlineData("Tba<OBDEREN2947_8_9, ComMunduinoBinIF, DC2732A_OBDEREN2949>", "TbMundBinIFLTC2949", "OBDEREN2949", "binif")]
        public void DemoBenchStartsConnectsFindsTheChipAndCleansUp(string type, string bench, string chip, string proto)
        {
            using (var board = new StandIn(Root, chip, "--proto", proto))
            {
                // The exec file defines ENGINEERING_SAMPLES and sets EnableExpert. The define is
                // removed before Init, so seeing it again after ExecuteCommands shows that it came
                // from running the file.
                var tb = TbBase.Create($"TestbenchType=\"{type}\"", "ExecFile=" + TempFile("#define ENGINEERING_SAMPLES\nTb.EnableExpert=true;\n"));
                // The generic type string resolves to a named bench class; for example, the first
                // row yields TbDC590OBDEREN2947_8_9.
                Assert.Equal(bench, tb.GetType().Name);
                tb.Undefine("ENGINEERING_SAMPLES");
                tb.Init();
                var device = SetUpDevice(tb, chip);

                ExecuteCommands(tb);
                Assert.True(tb.IsDefined("ENGINEERING_SAMPLES"));
                Assert.True(tb.EnableExpert);

                Assert.True(tb.Connect(board.Port));
                Assert.True(tb.InitDefault());
                // The 2947 is found on I2C first (the stand-in answers at 0x5C), the 2949 talks SPI only.
                Assert.Equal(chip == "OBDEREN2947" && proto != "binif" ? ComBase.SerMode.I2C : ComBase.SerMode.SPI, tb.ComB.DeviceSerial);
                Assert.True(device.WriteReg(0xE9, 0x2B));
                Assert.Equal(0x2B, device.ReadReg(0xE9));

                // CleanUp has to succeed and leave the interface disconnected.
                Assert.True(tb.CleanUp());
                Assert.False(tb.ComB.IsConnected);
            }
        }

        [Fact]
        public void LabBenchRunsInitDefaultARandomConfigurationAndTheGpioTest()
        {
            // The gas gauge on the switcher board answers its status and power-on control byte.
            var regs = TempFile("aux 0x64 0x00 01 3C\n");
            using (var board = new StandIn(Root, "OBDEREN2947", regs, "--proto", "munduino", "--fpga"))
            {
                // The exec file runs C# inside RunCSCode that sets the four correction factors to
                // 1 and the two sleep variables to 0. The later check that CorrSetOVDD equals 1.0
                // shows that this block actually ran.
                var tb = (TbMunduinoOBDEREN2947_8_9)TbBase.Create("TestbenchType=Tba<OBDEREN2947_8_9, ComMunduino, BoardSw_OBDEREN2947_8_9>",
                    "ExecFile=" + TempFile("#define FPGA\n/// <RunCSCode>\nBoard.CorrSetV = 1; Board.CorrSetDVCC = 1; Board.CorrSetOVDD = 1; Board.CorrSetI = 1;\n"
                                           + "Tb.SetVar(\"idleSleep\", 0); Tb.SetVar(\"cntSleep\", 0);\n/// </RunCSCode>\n"));
                try
                {
                    tb.Init();
                    SetUpDevice(tb, "OBDEREN2947");
                    tb.Board.FPGAComPort = board.FpgaPort;
                    // An Intel HEX file holding one data record and the end-of-file record;
                    // InitDefault is expected to load it, as FPGALoaded confirms.
                    tb.Board.FPGAHexFile = TempFile(":0400000001020304F2\n:00000001FF\n");
                    ExecuteCommands(tb);
                    Assert.Equal(1.0, tb.Board.CorrSetOVDD);

                    Assert.True(tb.Connect(board.Port));
                    // I2C at slave address 0x5C is chosen before InitDefault, so the chip is
                    // addressed over I2C from the start.
                    tb.Com.DefaultSerMode = ComBase.SerMode.I2C;
                    tb.Com.DefaultSlaveAddress = 0x5C;
                    Assert.True(tb.InitDefault());
                    Assert.True(tb.Board.FPGALoaded);

                    // The Allowed delegates limit what the random steps may pick. Each RandInit
                    // call is followed by the matching RandSet call, and the DVCC range of 3.0 to
                    // 5.5 here is what the Advcc assertion checks.
                    tb.AllowedEserMode = () => new[] { ComBase.SerMode.I2C, ComBase.SerMode.SPI };
                    tb.AllowedI2CRate = () => new[] { ComMunduino.I2CRate.kHz100, ComMunduino.I2CRate.kHz400 };
                    tb.AllowedSPIRate = () => new[] { ComMunduino.SPIRate.kHz500, ComMunduino.SPIRate.kHz1000 };
                    tb.AllowedDVCC = () => ContinuousRange.InitRange(3.0, 5.5, 0.1, 5);
                    tb.AllowedOVDD = () => ContinuousRange.InitRange(2.5, 5.0, 0.1, 5);
                    tb.AllowedI = () => ContinuousRange.InitRange(-1.0, 1.0, 0.0, 4);
                    tb.AllowedMode = () => new[] { OBDEREN2947_8_9.Mem2947.OPCTL.CONT, OBDEREN2947_8_9.Mem2947.OPCTL.SSHOT };
                    tb.RandInitEserMode(true);
                    tb.RandInitEserFreq(true);
                    tb.RandInitA0A1(true);
                    tb.RandInitVPtoVM(true);
                    tb.RandInitDVCC(true);
                    tb.RandInitOVDD(true);
                    tb.RandInitI(true);
                    tb.RandInitIntTimer(true);
                    tb.RandInitMode(true);
                    Assert.True(tb.RandSetEserMode());
                    Assert.True(tb.RandSetEserFreq());
                    Assert.True(tb.RandSetA0A1());
                    Assert.True(tb.RandSetVPtoVM());
                    Assert.True(tb.RandSetDVCC());
                    Assert.True(tb.RandSetOVDD());
                    Assert.True(tb.RandSetI());
                    Assert.True(tb.RandSetIntTimer());
                    Assert.True(tb.RandSetMode());
                    Assert.InRange(tb.Board.Advcc, 3.0, 5.5);

                    Assert.True(tb.TestGPIOTransitions("", true));
                    // The transitions recorded by the GPIO test are read back as a bench variable
                    // and counted.
                    Assert.Equal(128, ((System.Collections.ICollection)tb.GetVar("GPIOTransitions")).Count);

                    Assert.True(tb.CleanUp());
                    Assert.False(tb.Com.IsConnected);
                }
                finally
                {
                    // Defines are process-wide, so FPGA is removed even on failure to keep it from
                    // leaking into later tests.
                    tb.Undefine("FPGA");
                }
            }
        }

        [Fact]
        public void RestartArgumentsCreateTheBenchAndExecSetsAProperty()
        {
            // The settings are applied by Create itself, since no Init or exec run follows. They
            // are a quoted bench type, an inline Exec statement, an EnableExpert setting and an
            // empty trailing argument.
            var tb = TbBase.Create("TestbenchType=\"Tba<OBDEREN2947_8_9, ComDC590, DC2732A_OBDEREN2949>\"",
                "Exec=\"Tb.AutoConnect=false;\"", "EnableExpert=true", "");
            Assert.IsType<TbDC590OBDEREN2949>(tb);
            Assert.False(tb.AutoConnect);
            Assert.True(tb.EnableExpert);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Tb.EnableExpert=true;\nTb.NoSuchSetting=1;\nTb.AutoConnect=false;\n")]
        public void ExecFileEndsWithTheDoneEventAndAMistakeIsReported(string text)
        {
            // With null text the path names a file that does not exist. Running it must still
            // raise the done event and report no error message.
            var file = text == null ? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exec") : TempFile(text);
            var tb = TbBase.Create("TestbenchType=TbDC590OBDEREN2947_8_9", "ExecFile=" + file);
            tb.Init();
            // Only messages marked as errors are kept, as the strings of their values.
            var errors = ExecuteCommands(tb).Where(m => m.IsError()).Select(m => m.OVal.ToString()).ToList();
            if (text == null)
            {
                Assert.Empty(errors);
                return;
            }
            Assert.Contains(errors, e => e.Contains("NoSuchSetting"));
            // Commands before the mistake ran, the rest of the file was stopped.
            Assert.True(tb.EnableExpert);
            // AutoConnect keeps its value because the line that would have set it to false follows
            // the unknown setting.
            Assert.True(tb.AutoConnect);
        }
    }
}
