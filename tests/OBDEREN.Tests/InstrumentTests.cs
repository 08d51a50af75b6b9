/*
 * Checks that ComVisa sends each command to a TCP instrument as its own newline-terminated line
 * and reads back the reply to each query. A thread plays the instrument on a loopback port. It
 * records every line it receives and answers only lines ending in "?": "CONF?" gets a quoted
 * string and every other query gets "+1.250E+00". The test disposes the session and stops the
 * listener, then waits for that thread before comparing the recorded lines in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OBDEREN.Instruments;
using Xunit;

namespace OBDEREN.Tests
{
    public class InstrumentTests
    {
        [Fact]
        public void VisaInstrSessionSendsEachWriteAsOneMessageAndReadsTheReply()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint and
            // put into the resource string.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = new List<string>();
            var instrument = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    // ReadLine returns null once the client side closes the connection, which ends
                    // this loop and the thread; the Join below depends on that.
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        received.Add(line);
                        if (line.EndsWith("?")) writer.WriteLine(line == "CONF?" ? "\"VOLT +1.000000E+01\"" : "+1.250E+00");
                    }
                }
            });
            instrument.Start();
            ComVisa.SessionInterfaceSocketSelector = false;
            var visa = new ComVisa($"TCPIP0::127.0.0.1::{port}::INSTR");
            visa.ResetInstrument();
            visa.ConfVolt(ComVisa.ConfCpl.DC, 10);
            Assert.Equal("\"VOLT +1.000000E+01\"", visa.Query("CONF?"));
            Assert.Equal(1.25, visa.QueryDouble("MEAS:VOLT?"));
            visa.Dispose();
            listener.Stop();
            Assert.True(instrument.Join(5000));
            // The list is compared only after Join, so the instrument thread no longer writes to
            // it.
            Assert.Equal(new[] { "*RST", "CONF:VOLT:DC 10", "CONF?", "MEAS:VOLT?" }, received);
        }
    }
}
