/*
 * Tests for the background command queue, the message publisher, the PEC helpers and the hex file
 * reader. Run is the shared helper. It subscribes to a worker's observable, enqueues command text
 * or a file path, waits for the completion callback and then for the worker to go idle, and
 * returns every message it saw in that time. Counter and ScriptBench are registered under names,
 * so command lines such as "Counter.Inc();" and script snippets can call them. Each test builds
 * its own worker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OBDEREN.Common.IntelHex;
using OBDEREN.Common.Utils;
using OBDEREN.Observables.Background;
using OBDEREN.Observables.Messaging;
using Xunit;

namespace OBDEREN.Tests
{
    /// <summary>An execution object for command files, as a bench exposes its members.</summary>
    public class Counter
    {
        /// <summary>
        /// Raised once by each Inc call, so a test can count how often a command line ran.
        /// </summary>
        public int Count;
        public void Inc() => Count++;
        /// <summary>
        /// The Return, ReturnBitsHigh and ReturnBitsLow checks in the theory below compare against
        /// this sum.
        /// </summary>
        public int Add(int a, int b) => a + b;
        /// <summary>
        /// Gives a fraction (3 gives 1.5), which the tolerance checks need.
        /// </summary>
        public double Half(double x) => x / 2;
    }

    /// <summary>The members the compiler's init template reads from the "Tb" object.</summary>
    public class ScriptBench
    {
        /// <summary>
        /// Left null in these tests; they only have to exist.
        /// </summary>
        public object Device, Board, Com;
        public QueuedBackgroundWorker BackgrWorker;
        /// <summary>
        /// Collects each formatted message so the C# snippet test can look for "cs 42".
        /// </summary>
        public readonly List<string> Said = new List<string>();
        /// <summary>
        /// string.Format fills in the arguments, so "cs {0}" with 6 * 7 becomes "cs 42".
        /// </summary>
        public void PublishMessage(MsgType t, string f, params object[] a) => Said.Add(string.Format(f, a));
    }

    public class BaseTests
    {
        /// <summary>
        /// Subscribes before enqueuing so no message of the run is missed. The list is locked
        /// because messages can be added from a thread other than the test's.
        /// </summary>
        private static List<ObsVal<object, object>> Run(QueuedBackgroundWorker bw, string commands, bool commandsAsText = true)
        {
            var got = new List<ObsVal<object, object>>();
            var done = new ManualResetEventSlim();
            using (bw.Observable.Subscribe(m => { lock (got) got.Add(m); }))
            {
                // The completion callback sets done and passes the result on unchanged. If the
                // worker does not accept the job, the test fails here.
                Assert.True(bw.EnqueueRunFromFile(commands, commandsAsText, null, r => { done.Set(); return r; }));
                Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "command run did not finish");
                // The worker can still report busy after the callback. Waiting up to 5 s for
                // IsBusy to clear keeps late messages inside the subscription.
                SpinWait.SpinUntil(() => !bw.IsBusy, 5000);
            }
            return got;
        }

        [Fact]
        public void PublishedMessagesReachTheSubscriberOnceEach()
        {
            var pub = new MessagePublisher();
            // Guid texts cannot be confused with any other test's messages, even though observers
            // may see them.
            string early = Guid.NewGuid().ToString(), first = Guid.NewGuid().ToString(), second = Guid.NewGuid().ToString();
            pub.PublishMessage(MsgType.Info, early);
            var got = new List<object>();
            using (pub.Observable.Subscribe(m => got.Add(m.OVal)))
            {
                pub.PublishMessage(MsgType.Info, first);
                // Its text is none of the three filtered below, so it cannot change the
                // assertions.
                new MessagePublisher().PublishMessage(MsgType.Info, "unobserved");
                pub.PublishMessage(MsgType.Warning, second);
            }
            // The early message waits in the buffer that all publishers share and goes to the first
            // observer that shows up: here, unless another test's observed publisher came first.
            var mine = got.Where(v => v.Equals(early) || v.Equals(first) || v.Equals(second)).ToList();
            // first and second must each arrive exactly once, in the order they were sent.
            Assert.Equal(new object[] { first, second }, mine.Where(v => !v.Equals(early)));
            // early may arrive at most once, and only ahead of the others. IndexOf gives -1 when
            // it is absent and 0 when it comes first.
            Assert.True(mine.Count(v => v.Equals(early)) <= 1 && mine.IndexOf(early) <= 0);
        }

        [Fact]
        public void QueueRunsOneShotAndPeriodicWorkItems()
        {
            var bw = new QueuedBackgroundWorker();
            int once = 0, periodic = 0;
            // One-shot item; after the periodic runs below it must still have run only once.
            bw.EnqueueRun(() => { once++; return true; });
            // Periodic item with a 10 ms interval; it keeps running until the queue is cleared.
            bw.EnqueueRun(() => { periodic++; return true; }, TimeSpan.FromMilliseconds(10));
            Assert.True(SpinWait.SpinUntil(() => periodic >= 3, 10000));
            bw.ClearQueueCancelSync(10);
            Assert.Equal(1, once);
        }

        [Fact]
        public void CommandFileRunsThroughThePreprocessor()
        {
            var bw = new QueuedBackgroundWorker();
            var counter = new Counter();
            bw.AddExecutionObject("Counter", counter);
            // TWICE is defined, so the #ifdef branch adds 1, the #ifndef block adds 0 and #repeat
            // 3 adds 3, giving 4.
            Run(bw, "#define TWICE\n#ifdef TWICE\nCounter.Inc();\n#else\nCounter.Inc();Counter.Inc();\n#endif\n"
                    + "#ifndef TWICE\nCounter.Inc();\n#endif\n#repeat 3\nCounter.Inc();\n#endrepeat\n");
            Assert.Equal(4, counter.Count);
        }

        /// <summary>
        /// 2 + 3 = 5 matches Return:5. 3 / 2 = 1.5 lies 0.1 from 1.4, which is inside 0.2 but
        /// outside 0.05. 8 + 3 = 11 = 0b1011: both bits of mask 3 are set, mask 4's bit is clear,
        /// so only ReturnBitsHigh:4 fails.
        /// </summary>
        [Theory]
        [InlineData("Counter.Add(a:2, b:3, Return:5);", true)]
        [InlineData("Counter.Add(a:2, b:3, Return:6);", false)]
        [InlineData("Counter.Half(x:3, Return:1.4, ToleranceAbs:0.2);", true)]
        [InlineData("Counter.Half(x:3, Return:1.4, ToleranceAbs:0.05);", false)]
        [InlineData("Counter.Add(a:8, b:3, ReturnBitsHigh:3);", true)]
        [InlineData("Counter.Add(a:8, b:3, ReturnBitsHigh:4);", false)]
        [InlineData("Counter.Add(a:8, b:3, ReturnBitsLow:4);", true)]
        public void ResultChecksPassAndFailAsWritten(string command, bool passes)
        {
            var bw = new QueuedBackgroundWorker();
            bw.AddExecutionObject("Counter", new Counter());
            // Command files write a decimal point whatever the culture of the machine.
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // The default for new threads is changed, not only this thread's culture, because the
            // command runs on the worker. de-DE writes a decimal comma, so 1.4 must still parse.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            try
            {
                Run(bw, command);
            }
            finally
            {
                // Restored in finally so later tests do not inherit the German default.
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }
            Assert.Equal(passes, bw.TestResult);
        }

        [Fact]
        public void CSharpAndIronPythonSnippetsRun()
        {
            var bw = new QueuedBackgroundWorker();
            var bench = new ScriptBench { BackgrWorker = bw };
            bw.AddExecutionObject("Tb", bench);
            // The C# block publishes through Tb; the Python block prints. The assertion expects
            // 3.5 for 7 / 2, so the snippet must run with true division.
            var got = Run(bw, "/// <RunCSCode>\nTb.PublishMessage(MsgType.Info, \"cs {0}\", 6 * 7);\n/// </RunCSCode>\n"
                              + "/// <RunIronPythonCode>\nprint('py', 7 / 2)\n/// </RunIronPythonCode>\n");
            Assert.Contains("cs 42", bench.Said);
            // Printed output arrives as a message whose OName is "S".
            Assert.Contains(got, m => "S".Equals(m.OName) && "py 3.5".Equals(m.OVal));
        }

        [Fact]
        public void PythonFileAsTheCommandFileRunsOnceAndFinishes()
        {
            var bw = new QueuedBackgroundWorker();
            bw.AddExecutionObject("Tb", new ScriptBench { BackgrWorker = bw });
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".py");
            File.WriteAllText(path, "print('from file')\n");
            try
            {
                // With commandsAsText false, Run passes the file path instead of its text.
                var got = Run(bw, path, false);
                // Exactly one print message shows that the file ran once.
                Assert.Single(got, m => "from file".Equals(m.OVal));
                // The finish message names the file without its directory.
                Assert.Contains(got, m => ("Finished execution of: " + Path.GetFileName(path)).Equals(m.OVal));
                // The run must also publish no error message.
                Assert.DoesNotContain(got, m => m.OVal is string s && s.StartsWith("An error occurred"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PecsMatchTheDeviceFrames()
        {
            // Command RDCVA 0x0004: the 68xx PEC of its two bytes is 0x07C2.
            Assert.Equal(0x07C2, CRCCalculators.CalcCANCRC15(new byte[] { 0x00, 0x04 }, 2, 0));
            var frame = new byte[] { 0x00, 0x04, 0, 0 };
            CRCCalculators.AddCANCRC15(frame, 2);
            Assert.Equal(new byte[] { 0x00, 0x04, 0x07, 0xC2 }, frame);
            // A received 10-bit PEC covers the command counter in the upper six bits after the
            // data, and not the PEC's own two bits beside it.
            var block = new byte[] { 1, 2, 3, 4, 5, 6, 5 << 2, 0 };
            var pec = CRCCalculators.pec10_calc(block, true, 6, 0);
            block[6] |= (byte)(pec >> 8);
            block[7] = (byte)pec;
            Assert.Equal(pec, CRCCalculators.pec10_calc(block, true, 6, 0));
            // Flipping the lowest counter bit (bit 2 of byte 6) must change the PEC.
            block[6] ^= 1 << 2;
            Assert.NotEqual(pec, CRCCalculators.pec10_calc(block, true, 6, 0));
            // With the flag false the result also differs from the stored PEC.
            Assert.NotEqual(pec, CRCCalculators.pec10_calc(block, false, 6, 0));
        }

        [Fact]
        public void HexFileReadsRecordsAndRefusesBadChecksums()
        {
            var path = Path.GetTempFileName();
            // The first record sets segment 0x1000, a base of 0x1000 * 16 = 0x10000. The second
            // carries three bytes at offset 0x30. The third ends the file.
            File.WriteAllText(path, ":020000021000EC\n:0300300002337A1E\n:00000001FF\n");
            var hex = new HexFile();
            hex.LoadFile(path);
            Assert.Equal(new[] { HexFile.eRecordType.ExtendedSegmentAddressRecord, HexFile.eRecordType.DataRecord, HexFile.eRecordType.EndOfFileRecord },
                hex.HexFileLines.Select(l => l.RecordType).ToArray());
            Assert.Equal(0x10000, hex.HexFileLines[0].Address);
            Assert.Equal(0x30, hex.HexFileLines[1].Address);
            Assert.Equal(new byte[] { 0x02, 0x33, 0x7A }, hex.HexFileLines[1].Data);
            // The same data record with its checksum byte one higher, so loading must throw.
            File.WriteAllText(path, ":0300300002337A1F\n");
            Assert.Throws<FormatException>(() => hex.LoadFile(path));
            File.Delete(path);
        }
    }
}
