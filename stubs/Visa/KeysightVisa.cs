// Stand-in for the Keysight.Visa part of the VISA library, which cannot be had here.
// Only the members that OBDEREN.Instruments (ComVisa) calls. Sessions move real bytes:
//   TCPIP[n]::host::port::SOCKET  a TCP connection to host:port (e.g. an instrument on 127.0.0.1:5025);
//   TCPIP[n]::host[::port]::INSTR a TCP connection to host:port (port 5025, the SCPI raw port, where the
//                                 field before INSTR is no number); the END of a write is sent as a
//                                 newline, and a read ends at a newline, so each is one message;
//   ASRL<n>::INSTR                 serial port COM<n> (Windows) or /dev/ttyS<n-1> (elsewhere);
//   ASRL<port>::INSTR              serial port <port>, e.g. ASRL/dev/ttyUSB0::INSTR (9600 baud, 8N1).
// Every other resource (GPIB, USB) needs a driver this stand-in lacks and throws.
namespace Keysight.Visa
{
    using Ivi.Visa;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public enum SessionType
    {
        USB_INSTR,
        GPIB_INSTR,
        GPIB_SOCKET,
        ASRL_INSTR,
        TCPIP_INSTR,
        TCPIP_SOCKET
    }

    public class MessageBasedSession : IDisposable
    {
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        // Exclusive locks held by the sessions of this process (resource names in upper case).
        private static readonly HashSet<string> LockedResources = new HashSet<string>();

        private readonly string _lockName;
        private readonly TcpClient _tcp;
        private readonly SerialPort _serial;
        private readonly Stream _stream;
        // TCPIP INSTR: messages end with a newline (the stand-in's END).
        private readonly bool _newlineEnd;
        private readonly byte[] _received = new byte[4096];
        private int _receivedPos;
        private int _receivedCount;
        private bool _locked;
        // The VISA default I/O timeout.
        private const int TimeoutMilliseconds = 2000;

        /// <summary>
        /// Opens the resource. With AccessModes.ExclusiveLock a resource that another session of this
        /// process has locked is waited for up to openTimeoutMs.
        /// </summary>
        public MessageBasedSession(SessionType sessionType, string resourceName, AccessModes accessModes, int openTimeoutMs)
        {
            string[] parts = (resourceName ?? "").Split(new[] { "::" }, StringSplitOptions.None);
            string name = resourceName?.ToUpperInvariant() ?? "";
            SessionType resourceType;
            if (name.StartsWith("TCPIP") && parts.Length == 4 && name.EndsWith("::SOCKET"))
            {
                resourceType = SessionType.TCPIP_SOCKET;
            }
            else if (name.StartsWith("TCPIP") && (parts.Length == 3 || parts.Length == 4) && name.EndsWith("::INSTR"))
            {
                resourceType = SessionType.TCPIP_INSTR;
            }
            else if (name.StartsWith("ASRL") && parts.Length == 2 && name.EndsWith("::INSTR"))
            {
                resourceType = SessionType.ASRL_INSTR;
            }
            else
            {
                throw new NotSupportedException($"VISA stand-in: cannot open \"{resourceName}\"; only TCPIP[n]::host::port::SOCKET, TCPIP[n]::host[::port]::INSTR and ASRL...::INSTR resources are supported (GPIB and USB need a driver this stand-in lacks).");
            }
            if (sessionType != resourceType)
            {
                throw new ArgumentException($"VISA stand-in: session type {sessionType} does not fit resource \"{resourceName}\" ({resourceType}).");
            }

            if (accessModes == AccessModes.ExclusiveLock)
            {
                Lock(name, openTimeoutMs);
            }
            _lockName = name;
            _newlineEnd = resourceType == SessionType.TCPIP_INSTR;
            try
            {
                if (resourceType != SessionType.ASRL_INSTR)
                {
                    int port = 5025;
                    bool portGiven = !_newlineEnd || parts.Length == 4 && parts[2].Length > 0 && parts[2].All(char.IsDigit);
                    if (portGiven && !int.TryParse(parts[2], out port))
                    {
                        throw new ArgumentException($"VISA stand-in: \"{parts[2]}\" in \"{resourceName}\" is no port number.");
                    }
                    _tcp = new TcpClient { NoDelay = true };
                    var connecting = _tcp.BeginConnect(parts[1], port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(openTimeoutMs))
                    {
                        throw new TimeoutException($"VISA stand-in: no connection to {parts[1]}:{port} within {openTimeoutMs} ms.");
                    }
                    _tcp.EndConnect(connecting);
                    _stream = _tcp.GetStream();
                }
                else
                {
                    string port = parts[0].Substring(4);
                    if (port.All(char.IsDigit))
                    {
                        int n = int.Parse(port);
                        port = Environment.OSVersion.Platform == PlatformID.Win32NT ? "COM" + n : "/dev/ttyS" + (n - 1);
                    }
                    _serial = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
                    _serial.Open();
                    _stream = _serial.BaseStream;
                }
                _stream.ReadTimeout = TimeoutMilliseconds;
                _stream.WriteTimeout = TimeoutMilliseconds;
            }
            catch (Exception e) when (e is AggregateException || e is IOException || e is UnauthorizedAccessException)
            {
                Dispose();
                Exception cause = (e as AggregateException)?.InnerException ?? e;
                throw new IOException($"VISA stand-in: cannot open \"{resourceName}\": {cause.Message}", cause);
            }
            catch
            {
                Dispose();
                throw;
            }
            FormattedIO = new MessageBasedFormattedIO(this);
            RawIO = new MessageBasedRawIO(this);
        }

        public MessageBasedFormattedIO FormattedIO { get; }
        public MessageBasedRawIO RawIO { get; }

        /// <summary>Whether a write sends END; only TCPIP INSTR sessions have one (a newline).</summary>
        public bool SendEndEnabled { get; set; } = true;
        public byte TerminationCharacter { get; set; } = (byte)'\n';
        /// <summary>When set, a read ends at the termination character (serial reads always do).</summary>
        public bool TerminationCharacterEnabled { get; set; }

        /// <summary>Drops the formatted buffers and whatever the instrument has sent and nobody read yet.</summary>
        public void Clear()
        {
            FormattedIO.DiscardBuffers();
            _receivedPos = _receivedCount = 0;
            if (_serial != null)
            {
                _serial.DiscardInBuffer();
                _serial.DiscardOutBuffer();
                return;
            }
            while (_tcp.Available > 0)
            {
                _stream.Read(_received, 0, _received.Length);
            }
        }

        public void UnlockResource()
        {
            if (!_locked)
            {
                return;
            }
            lock (LockedResources)
            {
                LockedResources.Remove(_lockName);
                _locked = false;
                Monitor.PulseAll(LockedResources);
            }
        }

        public void Dispose()
        {
            UnlockResource();
            _tcp?.Close();
            _serial?.Close();
        }

        internal void WriteRaw(byte[] data, bool end)
        {
            if (_newlineEnd && end && (data.Length == 0 || data[data.Length - 1] != '\n'))
            {
                data = data.Concat(new[] { (byte)'\n' }).ToArray();
            }
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        /// <summary>
        /// One read of at most count bytes (at least one). It ends at the termination character when
        /// TerminationCharacterEnabled is set (serial: always) and, on a TCPIP INSTR session, at a newline
        /// (END); on a socket it also ends when nothing more has arrived (the socket END rule). end tells
        /// whether it ended for one of those reasons.
        /// </summary>
        internal byte[] ReadRaw(int count, out bool end)
        {
            var data = new List<byte>();
            while (data.Count < count)
            {
                if (_receivedPos == _receivedCount)
                {
                    if (_tcp != null && !_newlineEnd && data.Count > 0 && _tcp.Available == 0)
                    {
                        end = true;
                        return data.ToArray();
                    }
                    Receive();
                }
                byte b = _received[_receivedPos++];
                data.Add(b);
                if (b == TerminationCharacter && (TerminationCharacterEnabled || _serial != null) || _newlineEnd && b == '\n')
                {
                    end = true;
                    return data.ToArray();
                }
            }
            end = false;
            return data.ToArray();
        }

        private void Receive()
        {
            int n;
            try
            {
                n = _stream.Read(_received, 0, _received.Length);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException)
            {
                throw new TimeoutException($"VISA stand-in: read on \"{_lockName}\" timed out after {TimeoutMilliseconds} ms.", e);
            }
            if (n == 0)
            {
                throw new IOException($"VISA stand-in: \"{_lockName}\" closed the connection.");
            }
            _receivedPos = 0;
            _receivedCount = n;
        }

        private void Lock(string name, int timeoutMs)
        {
            DateTime until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (LockedResources)
            {
                while (LockedResources.Contains(name))
                {
                    int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        throw new TimeoutException($"VISA stand-in: \"{name}\" stays locked by another session.");
                    }
                    Monitor.Wait(LockedResources, left);
                }
                LockedResources.Add(name);
                _locked = true;
            }
        }
    }

    public class GpibSession : MessageBasedSession
    {
        public GpibSession(string resourceName) : base(SessionType.GPIB_INSTR, resourceName, AccessModes.None, 2000)
        {
        }
    }

    /// <summary>
    /// Finds the serial ports of this machine as ASRL resources. TCPIP resources cannot be
    /// discovered and are not listed; they open all the same.
    /// </summary>
    public class ResourceManager
    {
        /// <summary>Kept for the caller; every match is returned anyway.</summary>
        public bool ReturnAll { get; set; }
        /// <summary>Always false: the stand-in has no remote resources.</summary>
        public bool FindExportedResourcesOnly { get; set; }
        public string IOLibrariesPath => null;
        public string IOLibrariesRegistryKey => null;
        public Version ImplementationVersion => typeof(ResourceManager).Assembly.GetName().Version;
        public short ManufacturerId => 0;
        public string ManufacturerName => "VISA stand-in";
        public Version SpecificationVersion => null;
        public string VisaFrameworkPath => System.IO.Path.GetDirectoryName(typeof(ResourceManager).Assembly.Location);

        /// <summary>VISA patterns: ? is any one character, the rest as in regular expressions (e.g. "?*" is everything).</summary>
        public IEnumerable<string> Find(string pattern)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }
            var regex = new Regex("^(?:" + Regex.Replace(pattern, @"(?<!\\)\?", ".") + ")$", RegexOptions.IgnoreCase);
            return SerialPort.GetPortNames()
                .Select(p => p.StartsWith("COM") && p.Substring(3).All(char.IsDigit) ? "ASRL" + p.Substring(3) + "::INSTR" : "ASRL" + p + "::INSTR")
                .Where(r => regex.IsMatch(r))
                .ToArray();
        }
    }
}
