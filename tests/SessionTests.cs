/*
 * Drives CMessageBasedSession directly on a ScopeServer resource with a made-up identity. The
 * first test covers string and byte writes, reads and queries, partial and termination-character
 * reads, file transfer with and without appending, and begin/end calls. The second covers status
 * bytes, Clear, timeouts, queued service-request events and AssertTrigger.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NationalInstruments.VisaNS;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class SessionTests : ScopeTest
    {
        const String IDENTITY = "ACME,SIM1,1,1";

        [Fact]
        public void SessionOpenedByNameMovesStringsBytesAndFiles()
        {
            CMessageBasedSession session = new CMessageBasedSession(StartScope(IDENTITY, Wave(10)));
            Int32 logged = LogLines().Length;
            CNiVisaApp.EnableLog(true);
            session.Write("VOLT 2.5");
            Assert.Equal("2.5\n", session.Query("VOLT?"));
            session.Write("*IDN?");
            Assert.Equal(IDENTITY + "\n", session.ReadString());
            CNiVisaApp.EnableLog(false);
            // Write(string) and ReadString() log, Query does not: three entries.
            Assert.Equal(logged + 3, LogLines().Length);

            session.Write("*IDN?");
            // Reads only five characters; the rest of the reply stays queued for the next reads.
            Assert.Equal("ACME,", session.ReadString(5));
            session.TerminationCharacter = (Byte)',';
            session.TerminationCharacterEnabled = true;
            // With ',' as terminator the read stops after "SIM1," although 100 characters were
            // allowed.
            Assert.Equal("SIM1,", session.ReadString(100));
            session.TerminationCharacterEnabled = false;
            // With termination off the read runs to the newline.
            Assert.Equal("1,1\n", session.ReadString());

            Assert.Equal("2.5\n", Encoding.ASCII.GetString(session.Query(Encoding.ASCII.GetBytes("VOLT?"))));
            session.Write(Encoding.ASCII.GetBytes("*IDN?"));
            Assert.Equal(Encoding.ASCII.GetBytes(IDENTITY + "\n"), session.ReadByteArray());

            String command = Path.GetTempFileName(), reply = Path.GetTempFileName();
            File.WriteAllText(command, "VOLT?");
            session.WriteFromFile(command);
            session.ReadToFile(reply);
            // With appending on, the second reply follows the first in the file.
            session.ReadToFileAppends = true;
            session.WriteFromFile(command);
            session.ReadToFile(reply);
            Assert.Equal("2.5\n2.5\n", File.ReadAllText(reply));

            session.EndWrite(session.BeginWrite("*IDN?"));
            Assert.Equal(IDENTITY + "\n", session.EndReadString(session.BeginRead(100)));
            session.Dispose();
        }

        [Fact]
        public void SessionClearStatusServiceRequestAndTimeout()
        {
            // The timeout given here is replaced by 300 ms, which the elapsed-time check below
            // relies on.
            CMessageBasedSession session = new CMessageBasedSession(StartScope(IDENTITY, Wave(10)), AccessModes.NoLock, 2000);
            session.Timeout = 300;
            session.Write("*IDN?");
            Assert.Equal(StatusByteFlags.MessageAvailable, session.ReadStatusByte());
            // Clear discards the pending reply, so the status byte is 0 and the read below waits
            // the full timeout before throwing.
            session.Clear();
            Assert.Equal((StatusByteFlags)0, session.ReadStatusByte());
            DateTime start = DateTime.Now;
            Assert.Throws<ApplicationException>(() => session.ReadString());
            Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(300));

            session.EnableEvent(MessageBasedSessionEventType.ServiceRequest, EventMechanism.Queue);
            // 16 is the message-available bit, so a request is raised only once a reply is queued;
            // none is yet, so the wait times out.
            session.Write("*SRE 16");
            Assert.Throws<ApplicationException>(() => session.WaitOnEvent(MessageBasedSessionEventType.ServiceRequest));
            session.Write("*OPC?");
            Assert.Equal(MessageBasedSessionEventType.ServiceRequest, session.WaitOnEvent(MessageBasedSessionEventType.ServiceRequest).EventType);
            // Both bits stay set while the *OPC? reply is unread.
            Assert.Equal(StatusByteFlags.MessageAvailable | StatusByteFlags.RequestingService, session.ReadStatusByte());

            session.AssertTrigger();
            // The *OPC? reply is read after the trigger has reached the scope.
            session.ReadString();
            Assert.Contains("*TRG", m_server.Commands);
            session.Dispose();
        }
    }
}
