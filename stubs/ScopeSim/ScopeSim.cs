// Stand-in oscilloscope: not a real instrument, only enough of one for the library's drivers to
// run. It listens on 127.0.0.1, speaks the framing of stubs/VisaNS, prints each command it
// receives and computes every answer from its samples and its settings. The dialect follows the
// maker in the identity: AGILENT TECHNOLOGIES, TEKTRONIX or LECROY; any other maker gets the
// common commands only.
// Usage: mono ScopeSim.exe PORT "MAKER,MODEL,SERIAL,FIRMWARE" WAVE.csv
// WAVE.csv holds one sample a line, time,ch1[,ch2[,ch3[,ch4]]] in volts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScopeSim
{
    public class ScopeServer
    {
        const String OVER_RANGE = "9.9E+37";
        /// <summary>
        /// Digitizer levels per division: Tektronix ASCII curve, LeCroy 16-bit words.
        /// </summary>
        const Double TEKTRONIX_LEVELS = 25;
        const Double LECROY_LEVELS = 8192;

        private readonly String m_identity;
        private readonly String m_maker;
        private readonly List<Double[]> m_samples;
        private readonly Double m_xIncrement;
        private readonly Double[] m_voltsPerDiv = new Double[5];
        private readonly Dictionary<String, String> m_settings = new Dictionary<String, String>();
        private readonly List<String> m_commands = new List<String>();
        private Int32 m_serviceRequestEnable;
        private TcpListener m_listener;

        /// <param name="samples">Each row is time, ch1, ch2, ch3, ch4 in volts.</param>
        public ScopeServer(String identity, List<Double[]> samples)
        {
            m_identity = identity;
            m_maker = identity.Split(',')[0].Trim().ToUpperInvariant();
            m_samples = samples;
            m_xIncrement = samples.Count > 1 ? samples[1][0] - samples[0][0] : 0;
            Reset();
        }

        /// <summary>
        /// Every command received so far, in order.
        /// </summary>
        public List<String> Commands
        {
            get { lock (m_commands) return new List<String>(m_commands); }
        }

        public static List<Double[]> ReadSamples(String fileName)
        {
            List<Double[]> samples = new List<Double[]>();
            foreach (String line in File.ReadAllLines(fileName))
            {
                if (line.Trim().Length == 0) continue;
                Double[] row = new Double[5];
                String[] fields = line.Split(',');
                for (Int32 i = 0; i < fields.Length && i < 5; i++)
                    row[i] = Double.Parse(fields[i], CultureInfo.InvariantCulture);
                samples.Add(row);
            }
            return samples;
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 and returns the port (port 0 takes a free one).
        /// </summary>
        public Int32 Start(Int32 port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Thread accept = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = m_listener.AcceptTcpClient();
                        Thread serve = new Thread(() => Serve(client));
                        serve.IsBackground = true;
                        serve.Start();
                    }
                }
                catch (SocketException) { }
            });
            accept.IsBackground = true;
            accept.Start();
            return ((IPEndPoint)m_listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        public static void Main(String[] args)
        {
            ScopeServer server = new ScopeServer(args[1], ReadSamples(args[2]));
            Console.WriteLine("ScopeSim listening on 127.0.0.1:" + server.Start(Int32.Parse(args[0])));
            Thread.Sleep(Timeout.Infinite);
        }

        private static Byte[] ReadExactly(Stream stream, Int32 count)
        {
            Byte[] data = new Byte[count];
            for (Int32 done = 0; done < count; )
            {
                Int32 read = stream.Read(data, done, count - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            return data;
        }

        private static void Send(Stream stream, Char kind, Byte[] data)
        {
            Byte[] frame = new Byte[5 + data.Length];
            frame[0] = (Byte)kind;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// One connection: each reply waits in its output queue until a read request asks for it.
        /// </summary>
        private void Serve(TcpClient client)
        {
            List<Byte[]> replies = new List<Byte[]>();
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    Byte[] head = ReadExactly(stream, 5);
                    Byte[] data = ReadExactly(stream, BitConverter.ToInt32(head, 1));
                    lock (m_settings)
                    {
                        switch ((Char)head[0])
                        {
                            case 'W':
                                foreach (String command in Encoding.ASCII.GetString(data).Split(';'))
                                {
                                    Byte[] reply = null;
                                    try
                                    {
                                        reply = Execute(command.Trim());
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failing command is only printed, and a failing query
                                        // queues no reply, so the client's next read request gets
                                        // no 'D' frame and times out. A real IEEE 488.2 instrument
                                        // would also record the error in its status registers and
                                        // error queue; here nothing is recorded.
                                        Console.WriteLine("error: " + ex.Message);
                                    }
                                    if (reply != null) replies.Add(reply);
                                }
                                if (replies.Count > 0 && (m_serviceRequestEnable & 16) != 0)
                                    Send(stream, 'Q', new Byte[0]);
                                break;
                            case 'R':
                                if (replies.Count == 0) break;
                                Int32 count = Math.Min(BitConverter.ToInt32(data, 0), replies[0].Length);
                                if (data[4] != 0)
                                {
                                    Int32 end = Array.IndexOf(replies[0], data[5], 0, count);
                                    if (end >= 0) count = end + 1;
                                }
                                Send(stream, 'D', replies[0].Take(count).ToArray());
                                replies[0] = replies[0].Skip(count).ToArray();
                                if (replies[0].Length == 0) replies.RemoveAt(0);
                                break;
                            case 'C':
                                replies.Clear();
                                Send(stream, 'C', new Byte[0]);
                                break;
                            case 'T':
                                Execute("*TRG");
                                break;
                            case 'S':
                                Int32 status = replies.Count > 0 ? 16 : 0;
                                if ((status & m_serviceRequestEnable) != 0) status |= 64;
                                Send(stream, 'S', new Byte[] { (Byte)status });
                                break;
                        }
                    }
                }
            }
            catch (Exception) { }
            client.Close();
        }

        private void Reset()
        {
            m_settings.Clear();
            for (Int32 channel = 1; channel <= 4; channel++) m_voltsPerDiv[channel] = 1;
        }

        private static String Number(Double value)
        {
            return value.ToString("+0.00000E+00;-0.00000E+00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The channel number that ends a kept setting such as CHAN2, CH2 or C2; 1 when not set.
        /// </summary>
        private Int32 Channel(String header)
        {
            String value;
            return m_settings.TryGetValue(header, out value) ? Int32.Parse(Regex.Match(value, @"\d+$").Value) : 1;
        }

        private IEnumerable<Double> Signal(Int32 channel)
        {
            return m_samples.Select(sample => sample[channel]);
        }

        /// <summary>
        /// The channel's MAX or else RMS, or overRange when its signal passes ±4 divisions.
        /// </summary>
        private String Measure(Int32 channel, String type, String overRange)
        {
            if (Signal(channel).Any(value => Math.Abs(value) > 4 * m_voltsPerDiv[channel])) return overRange;
            if (type == "MAX") return Number(Signal(channel).Max());
            return Number(Math.Sqrt(Signal(channel).Sum(value => value * value) / m_samples.Count));
        }

        private void Autoscale()
        {
            for (Int32 channel = 1; channel <= 4; channel++)
            {
                Double peak = Signal(channel).Select(Math.Abs).DefaultIfEmpty(0).Max();
                m_voltsPerDiv[channel] = peak > 0 ? peak / 3 : 1;
            }
        }

        /// <summary>
        /// Digitizer levels of a channel, at levelsPerDiv levels a division, clipped to the
        /// digitizer's range.
        /// </summary>
        private IEnumerable<Int32> Levels(Int32 channel, Double levelsPerDiv, Int32 limit)
        {
            return Signal(channel).Select(value => (Int32)Math.Max(-limit - 1, Math.Min(limit, Math.Round(value / m_voltsPerDiv[channel] * levelsPerDiv))));
        }

        private Byte[] Execute(String command)
        {
            if (command.Length == 0) return null;
            lock (m_commands) m_commands.Add(command);
            Console.WriteLine(command);

            Int32 space = command.IndexOf(' ');
            String header = (space < 0 ? command : command.Substring(0, space)).ToUpperInvariant();
            String argument = space < 0 ? "" : command.Substring(space + 1).Trim();
            Object reply = null;
            switch (header)
            {
                case "*IDN?": reply = m_identity; break;
                case "*RST": Reset(); break;
                case "*OPC?": reply = "1"; break;
                // Only the set form is handled. "*SRE?" misses this case, finds no kept "*SRE"
                // setting and gives no reply, whereas IEEE 488.2 has it return the enable mask.
                case "*SRE": m_serviceRequestEnable = Int32.Parse(argument); break;
                // "*CLS" changes nothing here, while IEEE 488.2 has it clear the event registers
                // and the error queue. "*TRG", and the 'T' frame that maps to it, start no
                // acquisition, because the samples are fixed.
                case "*CLS": case "*WAI": case "*TRG": break;
                default:
                    if (m_maker == "AGILENT TECHNOLOGIES" && Agilent(header, argument, ref reply)) break;
                    if (m_maker == "TEKTRONIX" && Tektronix(header, argument, ref reply)) break;
                    if (m_maker == "LECROY" && Lecroy(header, argument, ref reply)) break;
                    if (!header.EndsWith("?"))
                        m_settings[header] = argument;
                    else if (m_settings.ContainsKey(header.TrimEnd('?')))
                        reply = m_settings[header.TrimEnd('?')];
                    break;
            }
            if (reply is String) return Encoding.ASCII.GetBytes(reply + "\n");
            return (Byte[])reply;
        }

        /// <summary>
        /// A channel's volts/div: set by the dialect's scale command, answered by its query.
        /// </summary>
        private Boolean Scale(String pattern, String header, String argument, ref Object reply)
        {
            Match match = Regex.Match(header, pattern);
            if (!match.Success) return false;
            Int32 channel = Int32.Parse(match.Groups[1].Value);
            if (header.EndsWith("?"))
                reply = Number(m_voltsPerDiv[channel]);
            else
                m_voltsPerDiv[channel] = Double.Parse(argument, CultureInfo.InvariantCulture);
            return true;
        }

        private Boolean Agilent(String header, String argument, ref Object reply)
        {
            switch (header)
            {
                case ":AUTOSCALE":
                    Autoscale();
                    return true;
                case ":MEASURE:VRMS?":
                case ":MEASURE:VMAX?":
                    reply = Measure(Channel(":MEAS:SOURCE"), header.Substring(10, 3), OVER_RANGE);
                    return true;
                case ":WAV:POINTS?":
                    reply = AgilentPoints().ToString(CultureInfo.InvariantCulture);
                    return true;
                case ":WAV:DATA?":
                    String values = String.Join(",", Signal(Channel(":WAVEFORM:SOURCE")).Take(AgilentPoints()).Select(Number));
                    reply = "#8" + values.Length.ToString("D8") + values;
                    return true;
                case ":WAVEFORM:XINCREMENT?":
                    reply = Number(m_xIncrement);
                    return true;
            }
            return Scale(@"^:CHAN(?:NEL)?([1-4]):SCA(?:LE)?\??$", header, argument, ref reply);
        }

        /// <summary>
        /// The smaller of :WAV:POINts and the samples held.
        /// </summary>
        private Int32 AgilentPoints()
        {
            String kept;
            return m_settings.TryGetValue(":WAV:POINTS", out kept) ? Math.Min(m_samples.Count, Int32.Parse(kept)) : m_samples.Count;
        }

        private Boolean Tektronix(String header, String argument, ref Object reply)
        {
            Int32 source = Channel("DATA:SOURCE");
            switch (header)
            {
                case "MEASU:IMM:VAL?":
                    String type;
                    m_settings.TryGetValue("MEASU:IMM:TYP", out type);
                    reply = Measure(Channel("MEASU:IMM:SOU"), type, OVER_RANGE);
                    return true;
                case "CURVE?":
                    Int32 start = Int32.Parse(m_settings["DATA:START"]);
                    Int32 stop = Int32.Parse(m_settings["DATA:STOP"]);
                    reply = String.Join(",", Levels(source, TEKTRONIX_LEVELS, 127).Skip(start - 1).Take(stop - start + 1).Select(level => level.ToString(CultureInfo.InvariantCulture)));
                    return true;
                case "WFMPRE:YMULT?":
                    reply = Number(m_voltsPerDiv[source] / TEKTRONIX_LEVELS);
                    return true;
                case "WFMPRE:XINC?":
                    reply = Number(m_xIncrement);
                    return true;
            }
            return Scale(@"^CH([1-4]):SCA(?:LE)?\??$", header, argument, ref reply);
        }

        private Boolean Lecroy(String header, String argument, ref Object reply)
        {
            if (header == "ASET")
            {
                Autoscale();
                return true;
            }
            Match match = Regex.Match(header, @"^C([1-4]):(PAVA|WF)\?$");
            if (!match.Success) return Scale(@"^C([1-4]):VDIV\??$", header, argument, ref reply);

            Int32 channel = Int32.Parse(match.Groups[1].Value);
            String type = argument.ToUpperInvariant();
            if (match.Groups[2].Value == "PAVA")
            {
                reply = type + "," + Measure(channel, type, "UNDEF") + ",OK";
                return true;
            }
            Byte[] block;
            if (type == "DESC")
            {
                // WAVEDESC: VERTICAL_GAIN at byte 156 and HORIZ_INTERVAL at byte 176, as floats.
                block = new Byte[346];
                // Only the name, the gain and the interval are filled in. Every other descriptor
                // field, such as the vertical offset or the array lengths, stays zero, unlike the
                // descriptor a real instrument sends.
                Encoding.ASCII.GetBytes("WAVEDESC").CopyTo(block, 0);
                BitConverter.GetBytes((Single)(m_voltsPerDiv[channel] / LECROY_LEVELS)).CopyTo(block, 156);
                BitConverter.GetBytes((Single)m_xIncrement).CopyTo(block, 176);
            }
            else
            {
                block = Levels(channel, LECROY_LEVELS, Int16.MaxValue).SelectMany(level => BitConverter.GetBytes((Int16)level)).ToArray();
            }
            reply = Encoding.ASCII.GetBytes(type + ",#9" + block.Length.ToString("D9")).Concat(block).Concat(new Byte[] { 10 }).ToArray();
            return true;
        }
    }
}
