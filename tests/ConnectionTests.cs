/*
 * Checks how CNiVisaApp.Connect picks a driver from the *IDN? reply and that every overload sends
 * the identity query, *RST and the driver's default configuration command. Unknown identities and
 * unreachable resources fail with fixed messages. Both overloads accept LECROY models other than
 * the WR44MXI-A. Close ends the connection and ResetSession repeats the connect sequence.
 * SendCommand and the timeout getter and setter are checked on one connection.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class ConnectionTests : ScopeTest
    {
        /// <summary>
        /// Each overload picks the driver from *IDN?; its DefaultConfig shows which one.
        /// </summary>
        [Theory]
        [InlineData(AGILENT_7054, ":AUToscale")]
        [InlineData(AGILENT_6032, ":AUToscale")]
        [InlineData(TEKTRONIX, "ACQ:STATE RUN")]
        [InlineData(LECROY, "ASET")]
        public void ConnectPicksTheDriverFromTheIdentity(String identity, String defaultConfig)
        {
            // One server serves all four connects, so after connect i its command counts reach i +
            // 1.
            String resource = StartScope(identity, Wave(100));
            List<Action> connects = new List<Action>
            {
                () => CNiVisaApp.Connect(resource),
                () => CNiVisaApp.Connect(resource, 0),
                () => CNiVisaApp.Connect(resource, 700, 0),
                () => CNiVisaApp.Connect(resource, 0, 700, 0),
            };
            for (Int32 i = 0; i < connects.Count; i++)
            {
                connects[i]();
                Assert.Equal(i + 1, Received("*IDN?"));
                Assert.Equal(i + 1, Received("*RST"));
                Assert.Equal(i + 1, Received(defaultConfig));
            }
            // The last connect passed 700 as its third argument, and GetTimeOut reports it.
            Assert.Equal(700, CNiVisaApp.GetTimeOut());
            CNiVisaApp.Close();
        }

        [Fact]
        public void ConnectRejectsUnknownScopesAndMissingOnes()
        {
            Exception ex = Record.Exception(() => CNiVisaApp.Connect(StartScope("ACME,SCOPE1,1,1", Wave(10))));
            Assert.Equal("Oscilloscope not supported", ex.Message);

            // Both overloads take LeCroy models other than the WR44MXI-A.
            String otherLecroy = StartScope("LECROY,WAVERUNNER 6Zi,1,1", Wave(10));
            CNiVisaApp.Connect(otherLecroy);
            CNiVisaApp.Connect(otherLecroy, 500, 0);
            Assert.Equal(2, Received("ASET"));

            // FreePort returns a port nothing listens on, so the socket connect fails.
            ex = Record.Exception(() => CNiVisaApp.Connect("TCPIP0::127.0.0.1::" + FreePort() + "::SOCKET"));
            Assert.Equal("Oscilloscope connection problem", ex.Message);
            ex = Record.Exception(() => CNiVisaApp.Connect("GPIB0::7::INSTR", 500, 0));
            Assert.Equal("Oscilloscope connection problem", ex.Message);
        }

        [Fact]
        public void CloseDisconnectsAndResetSessionReconnects()
        {
            CNiVisaApp.Connect(StartScope(LECROY, Wave(100)), 500, 0);
            CNiVisaApp.ResetSession();
            Assert.Equal(2, Received("*IDN?"));
            Assert.Equal(2, Received("*RST"));

            CNiVisaApp.Close();
            // After Close, both GetRMS and a second Close throw the not-connected message.
            Exception ex = Record.Exception(() => CNiVisaApp.GetRMS());
            Assert.Equal("Oscilloscope not connected", ex.Message);
            ex = Record.Exception(() => CNiVisaApp.Close());
            Assert.Equal("Oscilloscope not connected", ex.Message);
        }

        [Fact]
        public void SendCommandAndTimeOut()
        {
            CNiVisaApp.Connect(StartScope(AGILENT_7054, Wave(100)), 500, 0);
            Assert.Equal("", CNiVisaApp.SendCommand(":TRIG:LEVEL 0.5", false));
            Assert.Equal("0.5\n", CNiVisaApp.SendCommand(":TRIG:LEVEL?", true));

            // Without a read, the *IDN? reply stays pending, and the next read after *OPC? returns
            // it instead of the *OPC? reply.
            Assert.Equal("", CNiVisaApp.SendCommand("*IDN?", false));
            Assert.Equal(AGILENT_7054 + "\n", CNiVisaApp.SendCommand("*OPC?", true));

            CNiVisaApp.SetTimeOut(1234);
            Assert.Equal(1234, CNiVisaApp.GetTimeOut());
            CNiVisaApp.Close();
        }
    }
}
