using System;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using OBDEREN.ComInterfaces;
using OBDEREN.MixedSignalDevices;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;
using Xunit;

namespace OBDEREN.Tests
{
    /// <summary>
    /// One demo board: the board stand-in (stubs/board/run) serving a register file on a pty, and
    /// the com and device objects joined and set up as the testbench and the GUI do it. The test
    /// process needs LD_PRELOAD=stubs/board/ptyshim.so to open the pty.
    /// </summary>
    internal sealed class DemoBoard : IDisposable
    {
        private readonly Process _standIn;
        private readonly string _dir;
        public readonly string Port;
        public readonly ComBase Com;
        public readonly OBDEREN2947_8_9 Dev;

        public DemoBoard(string chip, string proto, string regs, string options = "", [CallerFilePath] string thisFile = "")
        {
            _dir = Path.Combine(Path.GetTempPath(), "demoboard-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            var regsFile = Path.Combine(_dir, "regs.txt");
            File.WriteAllText(regsFile, regs);
            var run = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "stubs", "board", "run"));
            _standIn = Process.Start(new ProcessStartInfo(run, $"{chip} {regsFile} --proto {proto} {options}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var line = _standIn.StandardOutput.ReadLine();
            Assert.StartsWith("PORT ", line);
            Port = line.Substring(5);

            var worker = new QueuedBackgroundWorker();
            Dev = new OBDEREN2947_8_9 { BackgrWorker = worker, WriteForceAddressed = true };
            if (proto == "dc590")
            {
                var dc590 = new ComDC590 { BackgrWorker = worker };
                dc590.BoardIDString = chip == "OBDEREN2947"
                    ? new[] { new[] { "OBDEREN2947", "Cls", "D2947", null, null, "DC", "DC2334", null } }
                    : new[] { new[] { "OBDEREN2949", "Cls", "D2949", null, null, "DC", "DC2732", null } };
                dc590.BoardIDStringExactMatch = new[] { true, true, true, false, false, true, false, false };
                Com = dc590;
            }
            else if (proto == "munduino")
                Com = new ComMunduino { BackgrWorker = worker };
            else
                Com = new ComMunduinoBinIF { BackgrWorker = worker };
            Dev.SetCommunicator(Com);
            // The binary interface testbench joins no auto-detect; the GUI wakes the chip and
            // reads it after connecting.
            if (proto != "binif")
                Com.TalkToDevice = Dev.EserAutoDetect;

            Dev.SetDerivative(chip);
            Dev.NormalizePhysicalUnits();
            if (Dev.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949)
            {
                Dev.IsoDaisyChainLength68xx = 0;
                Dev.ConfigurePayloadGeneratorDirect(0xf, 0);
                Dev.Obderen2949OnTopOfIsoDaisyChain = false;
                if (Com is ComDC590 dc590)
                    dc590.WakeupBurstCount = Dev.IsoDaisyChainLengthInclOBDEREN2949;
            }
            else
                Com.HasCmdRetSupport = false;
        }

        /// <summary>
        /// Connects, then does what the GUI does once connected: the 2949 gets the sense resistor
        /// of its board (DC2732A: 100 uOhm), and a sleeping chip is woken up.
        /// </summary>
        public bool Connect()
        {
            if (!Com.Open(Port))
                return false;
            if (Dev.Derivate == OBDEREN2947_8_9.Derivates.OBDEREN2949)
                Dev.SetRsnsSingleShunt(100e-6);
            Dev.ChkSleepWakeUp();
            return true;
        }

        public void Dispose()
        {
            Com.Close();
            // SIGTERM lets the stand-in remove its /dev/ttyUSB link.
            Process.Start("kill", "-TERM " + _standIn.Id).WaitForExit();
            _standIn.WaitForExit(5000);
            Directory.Delete(_dir, true);
        }
    }

    public class DeviceComTests
    {
        [Theory]
        [InlineData("OBDEREN2947", "dc590")]
        [InlineData("OBDEREN2947", "munduino")]
        [InlineData("OBDEREN2949", "binif")]
        [InlineData("OBDEREN2949", "dc590")]
        public void ConnectsReadsAllPagesAndReadsBackAWrittenRegister(string chip, string proto)
        {
            // I on page 0, the charge 1 high threshold on page 1 (both chips)
            using (var board = new DemoBoard(chip, proto, "0x90 12 34 56\n0x100 7F 01\n"))
            {
                // A handler may read IsConnected; the change is reported once.
                var seen = new System.Collections.Generic.List<bool>();
                board.Com.ConnectedChangedEvent += (s, connected, e) => seen.Add(board.Com.IsConnected);
                Assert.True(board.Connect());
                Assert.Equal(new[] { true }, seen);

                Assert.True(board.Dev.ReadAllPages());
                Assert.Equal(new byte[] { 0x12, 0x34, 0x56 }, board.Dev.GetDictRegs(0x90, 3));
                Assert.Equal(new byte[] { 0x7F, 0x01 }, board.Dev.GetDictRegs(0x100, 2));

                Assert.True(board.Dev.WriteReg(0x101, 0x5A));
                board.Dev.SetDict(0x101, 0);
                Assert.Equal(0x5A, board.Dev.ReadReg(0x101));
            }
        }

        [Fact]
        public void FastRdcvReadWithoutAValidAnswerGivesNoSet()
        {
            // The stand-in answers 68xx reads with 0xFF, so the PECs fail.
            using (var board = new DemoBoard("OBDEREN2949", "dc590", ""))
            {
                Assert.True(board.Connect());
                Assert.True(board.Dev.ReadAllPages());
                board.Dev.FastSSHTList.Add(new OBDEREN2947_8_9.FastSSHTSet(new byte[8], 0, 0, DateTime.Now));
                Assert.Null(board.Dev.ReadRDCVHs(true));
            }
        }

        [Fact]
        public void Dc590FindsThe2947ByScanningTheI2cAddresses()
        {
            using (var board = new DemoBoard("OBDEREN2947", "dc590", "", "--i2c-addr 0x5E"))
            {
                Assert.True(board.Connect());
                Assert.Equal(ComBase.SerMode.I2C, board.Com.DeviceSerial);
                Assert.Equal(0x5E, board.Com.SlaveAddress);
            }
        }

        [Theory]
        [InlineData("OBDEREN2947", "munduino", "0x90 00 03 E8", "I", 3.0)]       // 3 mA LSB
        [InlineData("OBDEREN2947", "dc590", "0xA2 00 64", "TEMP", 25.9)]        // 0.204 degC LSB + 5.5 degC
        [InlineData("OBDEREN2949", "binif", "0x90 00 27 10", "I1", 95.0)]       // 950 nV LSB / 100 uOhm
        [InlineData("OBDEREN2949", "dc590", "0x93 00 07 D0", "P1", 116.736)]    // 5.8368 uV^2 LSB / 100 uOhm
        public void MeasuredValuesComeFromTheRegisterBytes(string chip, string proto, string regs, string atom, double expected)
        {
            using (var board = new DemoBoard(chip, proto, regs))
            {
                Assert.True(board.Connect());
                Assert.True(board.Dev.ReadAllPages());

                Assert.Equal(expected, board.Dev.GetDictPhyValue(atom), 6);
            }
        }

        /// <summary>
        /// Charge, energy and time count ticks of the time base: TBC 0x1A selects the external
        /// 4 MHz clock with prescaler 2^2 and divider 3+1, 4 us per tick.
        /// </summary>
        [Fact]
        public void ChargeAndEnergyScaleWithTheTimeBase()
        {
            using (var board = new DemoBoard("OBDEREN2947", "dc590", "0x00 00 00 00 01 E2 40 00 00 00 00 03 E8\n0xE9 1A\n"))
            {
                Assert.True(board.Connect());
                Assert.True(board.Dev.ReadAllPages());

                Assert.Equal(4e-6, board.Dev.ClockFactor, 12);
                Assert.Equal(123456 * 0.0384945679422409 * 4e-6, board.Dev.GetDictPhyValue("C1"), 9);
                Assert.Equal(1000 * 0.641576138744168 * 4e-6, board.Dev.GetDictPhyValue("E1"), 9);
            }
        }

        /// <summary>
        /// An unmasked status bit pulls ALERT: the alert response names the chip, and the status
        /// register reads the bit once (clear on read).
        /// </summary>
        [Fact]
        public void StatusRegistersRaiseAlerts()
        {
            using (var board = new DemoBoard("OBDEREN2947", "dc590", "0x82 01\n"))
            {
                Assert.True(board.Connect());

                Assert.Equal(0x5C, board.Com.PollAlertResponse());
                Assert.True(board.Dev.ChkBits("STATIP", "IH", MessagePublisher.BitsComp.Set));
                Assert.True(board.Dev.ChkBits("STATIP", "IH", MessagePublisher.BitsComp.Clr));
            }
        }

        /// <summary>
        /// The all-channel FIFO streams I1, I2, BAT, AUX in turn; empty channels fill their slot
        /// with tag 0xFF, samples read during an overrun carry 0x55. Samples are signed 16 bit
        /// times the fast-channel LSB.
        /// </summary>
        [Fact]
        public void FifoSamplesOfAllChannelsAreDecoded()
        {
            using (var board = new DemoBoard("OBDEREN2949", "dc590", "fifo I1 -2 100:55\nfifo BAT 32000 -1\n"))
            {
                Assert.True(board.Connect());
                var iLsb = board.Dev.GetPhyLsb(0xF7);
                var batLsb = board.Dev.GetPhyLsb(0xF9);

                Assert.True(board.Dev.ReadFifos(0xFB, 2));
                var i1 = board.Dev.GetDictFifoValidSamples(0xFB, 0);
                var bat = board.Dev.GetDictFifoValidSamples(0xFB, 2);

                Assert.Equal(new[] { -2 }, i1.Select(s => s.Tag));
                Assert.Equal(-2 * iLsb, i1[0].Obj, 12);
                Assert.Equal(new[] { 32000, -1 }, bat.Select(s => s.Tag));
                Assert.Equal(32000 * batLsb, bat[0].Obj, 9);
                Assert.Empty(board.Dev.GetDictFifoValidSamples(0xFB, 1));
            }
        }

        [Fact]
        public void ReportsListRegistersLsbsAndBitMasks()
        {
            var dev = new OBDEREN2947_8_9();
            dev.SetDerivative(OBDEREN2947_8_9.Derivates.OBDEREN2947);
            dev.NormalizePhysicalUnits();

            Assert.Contains("#define OBDEREN2947_VAL_I 0x090", dev.ReportRegisters(OBDEREN2947_8_9.RegReportType.AtomsOnly, true));
            Assert.Contains("#define OBDEREN2947_LSB_I        3e-03", dev.ReportLSBs(OBDEREN2947_8_9.ReportLSBsType.Variable));
            Assert.Contains("#define OBDEREN2947_BM_STATIP_IH 0x1", dev.ReportBitMasks(true));

            // The sense resistor's LSB (alternate table) in all three reports; C1 without the clock factor in the variable ones.
            dev = new OBDEREN2947_8_9();
            dev.SetDerivative(OBDEREN2947_8_9.Derivates.OBDEREN2949);
            dev.NormalizePhysicalUnits();
            dev.SetRsnsSingleShunt(100e-6);
            string Lsb(OBDEREN2947_8_9.ReportLSBsType type, string atom) =>
                dev.ReportLSBs(type).Split('\n').Single(l => l.StartsWith("#define OBDEREN2949_LSB_" + atom + " ")).Substring(33).Trim();
            var fixedI1 = Lsb(OBDEREN2947_8_9.ReportLSBsType.FixedMacros, "I1");
            Assert.Equal(0.0095, double.Parse(fixedI1, CultureInfo.InvariantCulture), 12);
            Assert.Equal(new[] { fixedI1, fixedI1 }, new[] { Lsb(OBDEREN2947_8_9.ReportLSBsType.Variable, "I1"), Lsb(OBDEREN2947_8_9.ReportLSBsType.GenericMacros, "I1") });
            var c1 = double.Parse(Lsb(OBDEREN2947_8_9.ReportLSBsType.FixedMacros, "C1"), CultureInfo.InvariantCulture) / dev.ClockFactor;
            Assert.Equal($"({c1.ToString("g6", CultureInfo.InvariantCulture)} * OBDEREN2949_TBFAC)", Lsb(OBDEREN2947_8_9.ReportLSBsType.Variable, "C1"));
        }

        /// <summary>
        /// The DC590 moves at most 48 bytes per I2C request; the next request starts where the
        /// last one stopped. (Detection leaves the chip on page 1.)
        /// </summary>
        [Fact]
        public void Dc590SplitsI2cBurstsAt48Bytes()
        {
            var bytes = Enumerable.Range(0, 100).Select(i => (byte)(i + 1)).ToArray();
            using (var board = new DemoBoard("OBDEREN2947", "dc590", "0x110 " + BitConverter.ToString(bytes).Replace("-", " ")))
            {
                Assert.True(board.Connect());

                Assert.Equal(bytes, board.Com.ReadBytes(0x10, 100));
                var written = Enumerable.Reverse(bytes).Take(60).ToArray();
                Assert.True(board.Com.WriteBytes(0x10, written));
                Assert.Equal(written, board.Com.ReadBytes(0x10, 60));
            }
        }

        /// <summary>
        /// A slave that does not acknowledge makes the DC590 answer 'N': the read returns nothing,
        /// the write fails.
        /// </summary>
        [Fact]
        public void Dc590ReportsAMissingAcknowledge()
        {
            using (var board = new DemoBoard("OBDEREN2947", "dc590", ""))
            {
                Assert.True(board.Connect());
                board.Com.SlaveAddress = 0x20;

                Assert.Empty(board.Com.ReadBytes(0x00, 4));
                Assert.False(board.Com.WriteBytes(0x00, new byte[] { 1 }));
            }
        }

        private static OBDEREN2947_8_9 Device2949()
        {
            var dev = new OBDEREN2947_8_9();
            dev.SetDerivative(OBDEREN2947_8_9.Derivates.OBDEREN2949);
            dev.ConfigurePayloadGeneratorDirect(0xf, 0);
            return dev;
        }

        /// <summary>
        /// A 2949 write frame carries a PEC over command and register address and one per data
        /// block; the frame decoder files the data only when every PEC matches.
        /// </summary>
        [Theory]
        [InlineData(-1, true)]  // intact frame
        [InlineData(1, false)]  // register address byte, covered by the command PEC
        [InlineData(6, false)]  // data byte, covered by its block PEC
        public void Frame2949IsFiledOnlyWithMatchingPecs(int corruptByte, bool filed)
        {
            var dev = Device2949();
            var set = dev.GeneratePayload2949Wr(0xf, 0x90, dev.CalcBytesPerPec(3, 0), new byte[] { 0x00, 0x27, 0x10 }, false);
            if (corruptByte >= 0)
                set.rawData[corruptByte] ^= 0x10;

            dev.ProcessSPIData(new[] { new MessagePublisher.SpiData { mosi = set.rawData, miso = new byte[set.rawData.Length] } }, true);

            Assert.Equal(filed ? new byte[] { 0x00, 0x27, 0x10 } : new byte[3], dev.GetDictRegs(0x90, 3));
        }

        /// <summary>
        /// Signed atoms are sign-extended from the top bit of their first byte: I of the 2947 has
        /// 24 bits, C1 48 bits (times the internal time base, 31 us per tick).
        /// </summary>
        [Theory]
        [InlineData("I", new byte[] { 0xFF, 0xFC, 0x18 }, -1000L, -3.0)]
        [InlineData("C1", new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFE }, -2L, -2 * 0.0384945679422409 * 31e-6)]
        public void SignedAtomsAreSignExtended(string atom, byte[] bytes, long raw, double phy)
        {
            var dev = new OBDEREN2947_8_9();
            dev.SetDerivative(OBDEREN2947_8_9.Derivates.OBDEREN2947);
            dev.NormalizePhysicalUnits();
            var addr = dev.EnumNameToAddr(atom);
            for (var i = 0; i < bytes.Length; i++)
                dev.SetDict(addr + i, bytes[i]);

            Assert.Equal(raw, dev.GetDictRawValue(atom));
            Assert.Equal(phy, dev.GetDictPhyValue(atom), 12);
        }
    }
}
