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
        public void VisaSessionWritesACommandAndReadsTheReply()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var instrument = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    var line = reader.ReadLine();
                    writer.WriteLine(line == "MEAS:VOLT?" ? "+1.250E+00" : "ERR");
                    reader.ReadLine();
                }
            });
            instrument.Start();
            ComVisa.SessionInterfaceSocketSelector = true;
            var visa = new ComVisa($"TCPIP0::127.0.0.1::{port}::SOCKET") { SendTerminationCharacterEnabled = true };
            Assert.Equal(1.25, visa.QueryDouble("MEAS:VOLT?"));
            visa.Dispose();
            listener.Stop();
            Assert.True(instrument.Join(5000));
        }
    }
}
