using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ScopeSim;
using Xunit;

namespace DorbeMex.Tests
{
    /// <summary>
    /// CNiVisaApp is static, so every test class joins this one collection.
    /// </summary>
    [CollectionDefinition("CNiVisaApp")]
    public class CNiVisaAppCollection { }

    /// <summary>
    /// Every test runs under fr-FR, the culture the drivers were written for, unless it sets
    /// another. Each stand-in scope that a test starts is stopped after it.
    /// </summary>
    public abstract class ScopeTest : IDisposable
    {
        public const String AGILENT_7054 = "AGILENT TECHNOLOGIES,MSO7054A,MY12345678,6.20";
        public const String AGILENT_6032 = "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37";
        public const String TEKTRONIX = "TEKTRONIX,DPO4034,C012345,CF:91.1CT";
        public const String LECROY = "LECROY,WR44MXI-A,LCRY0001,6.1.0";
        public const Double X_INCREMENT = 2e-6;

        private readonly List<ScopeServer> m_servers = new List<ScopeServer>();
        protected ScopeServer m_server;

        protected ScopeTest()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
        }

        public void Dispose()
        {
            foreach (ScopeServer server in m_servers) server.Stop();
        }

        /// <summary>
        /// count samples X_INCREMENT apart; channel n of sample i is channels[n - 1](i).
        /// </summary>
        public static List<Double[]> Samples(Int32 count, params Func<Int32, Double>[] channels)
        {
            return Enumerable.Range(0, count).Select(i =>
            {
                Double[] row = new Double[5];
                row[0] = i * X_INCREMENT;
                for (Int32 n = 0; n < channels.Length; n++) row[n + 1] = channels[n](i);
                return row;
            }).ToList();
        }

        /// <summary>
        /// Channel 1: a sine of 1.5 V around 0.3 V; channel 2: a sine of 2 V.
        /// </summary>
        public static List<Double[]> Wave(Int32 count)
        {
            return Samples(count, i => 0.3 + 1.5 * Math.Sin(i * Math.PI / 50), i => 2 * Math.Cos(i * Math.PI / 25));
        }

        public static Double Rms(IEnumerable<Double> values)
        {
            return Math.Sqrt(values.Average(value => value * value));
        }

        /// <summary>
        /// Starts a stand-in scope, kept in m_server, and returns its resource name.
        /// </summary>
        protected String StartScope(String identity, List<Double[]> samples)
        {
            m_server = new ScopeServer(identity, samples);
            m_servers.Add(m_server);
            return "TCPIP0::127.0.0.1::" + m_server.Start(0) + "::SOCKET";
        }

        protected static Int32 FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// How often the scope got the command; the *OPC? query first waits for all earlier ones.
        /// </summary>
        protected Int32 Received(String command)
        {
            CNiVisaApp.SendCommand("*OPC?", true);
            return m_server.Commands.Count(received => received == command);
        }

        /// <summary>
        /// A setting read back from the scope through SendCommand.
        /// </summary>
        protected static String Setting(String query)
        {
            return CNiVisaApp.SendCommand(query, true).Trim();
        }

        protected static Double Number(String query)
        {
            return Double.Parse(Setting(query), CultureInfo.InvariantCulture);
        }

        protected static String LogFile()
        {
            String folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MPManager");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "DorbeMex.log");
        }

        protected static String[] LogLines()
        {
            String log = LogFile();
            return File.Exists(log) ? File.ReadAllLines(log) : new String[0];
        }
    }
}
