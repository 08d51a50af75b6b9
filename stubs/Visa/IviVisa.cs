// Stand-in for the Ivi.Visa part of the VISA library, which cannot be had here.
// Only the members that OBDEREN.Instruments (ComVisa) calls. The formatted and raw I/O move real
// bytes through the session's connection (see MessageBasedSession in KeysightVisa.cs).
namespace Ivi.Visa
{
    using Keysight.Visa;

    using System;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;

    public enum AccessModes
    {
        None = 0,
        ExclusiveLock = 1
    }

    /// <summary>Result of an asynchronous VISA operation; the stand-in has no asynchronous I/O.</summary>
    public interface IVisaAsyncResult
    {
    }

    /// <summary>Unbuffered I/O: each call is one read or one write on the connection.</summary>
    public class MessageBasedRawIO
    {
        private readonly MessageBasedSession _session;

        internal MessageBasedRawIO(MessageBasedSession session)
        {
            _session = session;
        }

        /// <summary>One read: it ends as the session's termination rules say (see MessageBasedSession.ReadRaw).</summary>
        public string ReadString()
        {
            return MessageBasedSession.Latin1.GetString(_session.ReadRaw(int.MaxValue, out _));
        }

        public void Write(string data)
        {
            _session.WriteRaw(MessageBasedSession.Latin1.GetBytes(data), _session.SendEndEnabled);
        }
    }

    /// <summary>Buffered, formatted I/O on top of the session's raw reads and writes.</summary>
    public class MessageBasedFormattedIO
    {
        private readonly MessageBasedSession _session;
        private readonly StringBuilder _readBuffer = new StringBuilder();
        private readonly StringBuilder _writeBuffer = new StringBuilder();
        private bool _readEnd;

        internal MessageBasedFormattedIO(MessageBasedSession session)
        {
            _session = session;
        }

        public int ReadBufferSize { get; set; } = 4096;
        public int WriteBufferSize { get; set; } = 4096;

        /// <summary>Buffers the text; the buffer goes out when it is full or on FlushWrite.</summary>
        public void Write(string data)
        {
            _writeBuffer.Append(data);
            if (_writeBuffer.Length >= WriteBufferSize)
            {
                FlushWrite(false);
            }
        }

        /// <summary>Buffers the text followed by the session's termination character.</summary>
        public void WriteLine(string data)
        {
            Write(data + (char)_session.TerminationCharacter);
        }

        /// <summary>Sends the buffered text, with END where sendEnd is set (only TCPIP INSTR sessions have one).</summary>
        public void FlushWrite(bool sendEnd)
        {
            if (_writeBuffer.Length == 0)
            {
                return;
            }
            var bytes = MessageBasedSession.Latin1.GetBytes(_writeBuffer.ToString());
            _writeBuffer.Clear();
            _session.WriteRaw(bytes, sendEnd);
        }

        /// <summary>Reads up to and including a newline, or up to the end of a read (END / termination character).</summary>
        public string ReadLine()
        {
            var line = new StringBuilder();
            while (true)
            {
                if (_readBuffer.Length == 0)
                {
                    if (_readEnd && line.Length > 0)
                    {
                        _readEnd = false;
                        return line.ToString();
                    }
                    Fill();
                }
                char c = _readBuffer[0];
                _readBuffer.Remove(0, 1);
                line.Append(c);
                if (c == '\n')
                {
                    if (_readBuffer.Length == 0)
                    {
                        _readEnd = false;
                    }
                    return line.ToString();
                }
            }
        }

        /// <summary>Reads one number: leading white space is skipped, the number ends at a comma, semicolon, white space or the end of a read.</summary>
        public double ReadDouble()
        {
            var token = new StringBuilder();
            while (true)
            {
                if (_readBuffer.Length == 0)
                {
                    if (_readEnd && token.Length > 0)
                    {
                        _readEnd = false;
                        break;
                    }
                    Fill();
                }
                char c = _readBuffer[0];
                _readBuffer.Remove(0, 1);
                if (c == ',' || c == ';' || char.IsWhiteSpace(c))
                {
                    if (token.Length > 0)
                    {
                        break;
                    }
                    continue;
                }
                token.Append(c);
            }
            if (_readBuffer.Length == 0)
            {
                _readEnd = false;
            }
            if (!double.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                throw new FormatException($"VISA stand-in: \"{token}\" is not a number.");
            }
            return value;
        }

        /// <summary>Drops whatever is in the read and write buffers.</summary>
        public void DiscardBuffers()
        {
            _readBuffer.Clear();
            _writeBuffer.Clear();
            _readEnd = false;
        }

        /// <summary>
        /// C-style formatting (%d %i %u %x %X %o %f %e %E %g %G %s %c %% with flags - + 0 space, width and
        /// precision) into the write buffer; text that ends with a newline is sent at once.
        /// </summary>
        public void Printf(string format, params object[] args)
        {
            int next = 0;
            string text = Regex.Replace(format, @"%([-+ 0#]*)(\d*)(?:\.(\d+))?([diuxXoeEfgGsc%])", m =>
            {
                char conv = m.Groups[4].Value[0];
                if (conv == '%')
                {
                    return "%";
                }
                string flags = m.Groups[1].Value;
                int? precision = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : (int?)null;
                object arg = args[next++];
                string s;
                switch (conv)
                {
                    case 'd':
                    case 'i':
                    case 'u':
                        s = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                        break;
                    case 'x':
                    case 'X':
                        s = Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString(conv.ToString(), CultureInfo.InvariantCulture);
                        break;
                    case 'o':
                        s = Convert.ToString(Convert.ToInt64(arg, CultureInfo.InvariantCulture), 8);
                        break;
                    case 'f':
                        s = Convert.ToDouble(arg, CultureInfo.InvariantCulture).ToString("F" + (precision ?? 6), CultureInfo.InvariantCulture);
                        break;
                    case 'e':
                    case 'E':
                        s = Convert.ToDouble(arg, CultureInfo.InvariantCulture).ToString("0." + new string('0', precision ?? 6) + conv + "+00", CultureInfo.InvariantCulture);
                        break;
                    case 'g':
                    case 'G':
                        s = Convert.ToDouble(arg, CultureInfo.InvariantCulture).ToString("G" + (precision ?? 6), CultureInfo.InvariantCulture);
                        break;
                    case 'c':
                        s = Convert.ToChar(arg, CultureInfo.InvariantCulture).ToString();
                        break;
                    default:
                        s = Convert.ToString(arg, CultureInfo.InvariantCulture);
                        if (precision.HasValue && s.Length > precision.Value)
                        {
                            s = s.Substring(0, precision.Value);
                        }
                        break;
                }
                if (flags.Contains("+") && "diufeg".IndexOf(char.ToLowerInvariant(conv)) >= 0 && !s.StartsWith("-"))
                {
                    s = "+" + s;
                }
                int width = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value) : 0;
                if (flags.Contains("-"))
                {
                    return s.PadRight(width);
                }
                if (flags.Contains("0") && "sc".IndexOf(conv) < 0 && s.Length < width)
                {
                    int sign = s.StartsWith("-") || s.StartsWith("+") ? 1 : 0;
                    return s.Substring(0, sign) + s.Substring(sign).PadLeft(width - sign, '0');
                }
                return s.PadLeft(width);
            });
            Write(text);
            if (text.EndsWith("\n"))
            {
                FlushWrite(_session.SendEndEnabled);
            }
        }

        private void Fill()
        {
            _readBuffer.Append(MessageBasedSession.Latin1.GetString(_session.ReadRaw(ReadBufferSize, out _readEnd)));
        }
    }
}
