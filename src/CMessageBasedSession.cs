/*
 * Wraps a NI-VISA message-based session so the rest of the program talks to an instrument through
 * one object that forwards every property and call to the held session. The session is either
 * opened from a resource name or passed in, and is kept for the object's lifetime. Only
 * Write(string) and the parameterless ReadString add anything: they record the text sent or
 * received in the application log. Asynchronous reads and writes return an IAsyncResult that must
 * be handed back to the matching End method or to Terminate.
 */
using System;
using NationalInstruments.VisaNS;

namespace DorbeMex
{
    /// <summary>
    /// This class implements a wrapper for class MessageBasedSession of NI.VisaNS.
    /// </summary>
    public class CMessageBasedSession
    {
        /// <summary>
        /// This object represents the delegate of CMessageBasedSession (NI.VisaNS.MessageBasedSession).
        /// </summary>
        private NationalInstruments.VisaNS.MessageBasedSession m_delegate;

        /// <summary>
        /// Opens a new session on the named resource; there is no try/catch, so any error from
        /// opening reaches the caller as is.
        /// </summary>
        public CMessageBasedSession(string resourceName)
        {
            m_delegate = new NationalInstruments.VisaNS.MessageBasedSession(resourceName);
        }

        /// <summary>
        /// Same as the resource-name constructor, but the access mode and open timeout are passed
        /// to the library without any check on their values.
        /// </summary>
        public CMessageBasedSession(string resourceName, AccessModes accessMode, int openTimeout)
        {
            m_delegate = new NationalInstruments.VisaNS.MessageBasedSession(resourceName, accessMode, openTimeout);
        }

        /// <summary>
        /// Shares the given session instead of opening one, so Dispose here closes it for every
        /// other holder too. A null argument is only noticed when a member is first used.
        /// </summary>
        public CMessageBasedSession(NationalInstruments.VisaNS.MessageBasedSession session)
        {
            m_delegate = session;
        }

        public System.Int32 Timeout
        {
            // The value is in milliseconds.
            get { return m_delegate.Timeout; }
            // Setting this changes the held session directly, so it applies to every later read,
            // write and query, including those made through another holder of a shared session.
            set { m_delegate.Timeout = value; }
        }

        public System.Int32 DefaultBufferSize
        {
            get { return m_delegate.DefaultBufferSize; }
            set { m_delegate.DefaultBufferSize = value; }
        }
        public NationalInstruments.VisaNS.IOProtocol IOProtocol
        {
            get { return m_delegate.IOProtocol; }
            set { m_delegate.IOProtocol = value; }
        }

        public System.Boolean ReadToFileAppends
        {
            get { return m_delegate.ReadToFileAppends; }
            set { m_delegate.ReadToFileAppends = value; }
        }

        public System.Boolean SendEndEnabled
        {
            get { return m_delegate.SendEndEnabled; }
            set { m_delegate.SendEndEnabled = value; }
        }

        public System.Byte TerminationCharacter
        {
            get { return m_delegate.TerminationCharacter; }
            set { m_delegate.TerminationCharacter = value; }
        }

        public Boolean TerminationCharacterEnabled
        {
            get { return m_delegate.TerminationCharacterEnabled; }
            set { m_delegate.TerminationCharacterEnabled = value; }
        }

        public void AssertTrigger()
        {
            m_delegate.AssertTrigger();
        }

        /// <summary>
        /// Keep the returned IAsyncResult and pass it to EndReadByteArray or EndReadString to get
        /// the data, or to Terminate(IAsyncResult) to abandon the read.
        /// </summary>
        public System.IAsyncResult BeginRead(System.Int32 count)
        {
            return m_delegate.BeginRead(count);
        }

        public System.IAsyncResult BeginRead(System.Int32 count, System.AsyncCallback callback, System.Object state)
        {
            return m_delegate.BeginRead(count, callback, state);
        }

        /// <summary>
        /// Each BeginWrite overload pairs with EndWrite. The byte-array forms send count bytes
        /// starting at offset. Unlike Write(string), nothing written this way is logged.
        /// </summary>
        public System.IAsyncResult BeginWrite(System.String buffer)
        {
            return m_delegate.BeginWrite(buffer);
        }
        public System.IAsyncResult BeginWrite(System.Byte[] buffer, System.Int32 offset, System.Int32 count)
        {
            return m_delegate.BeginWrite(buffer, offset, count);
        }
        public System.IAsyncResult BeginWrite(System.String buffer, System.AsyncCallback callback, System.Object state)
        {
            return m_delegate.BeginWrite(buffer, callback, state);
        }
        public System.IAsyncResult BeginWrite(System.Byte[] buffer, System.Int32 offset, System.Int32 count, System.AsyncCallback callback, System.Object state)
        {
            return m_delegate.BeginWrite(buffer, offset, count, callback, state);
        }

        public void Clear()
        {
            m_delegate.Clear();
        }

        public void DisableEvent(NationalInstruments.VisaNS.MessageBasedSessionEventType eventToDisable, NationalInstruments.VisaNS.EventMechanism mechanism)
        {
            m_delegate.DisableEvent(eventToDisable, mechanism);
        }
        public void DiscardEvent(NationalInstruments.VisaNS.MessageBasedSessionEventType eventToDiscard)
        {
            m_delegate.DiscardEvent(eventToDiscard);
        }

        public void EnableEvent(NationalInstruments.VisaNS.MessageBasedSessionEventType eventToEnable, NationalInstruments.VisaNS.EventMechanism mechanism)
        {
            m_delegate.EnableEvent(eventToEnable, mechanism);
        }

        public System.Byte[] EndReadByteArray(System.IAsyncResult asyncResult)
        {
            return m_delegate.EndReadByteArray(asyncResult);
        }

        public string EndReadString(System.IAsyncResult asyncResult)
        {
            return m_delegate.EndReadString(asyncResult);
        }

        public void EndWrite(System.IAsyncResult asyncResult)
        {
            m_delegate.EndWrite(asyncResult);
        }

        public System.Object GetService(System.Type serviceType)
        {
            return m_delegate.GetService(serviceType);
        }

        /// <summary>
        /// Each Query overload writes and reads in one library call, so neither the command nor the
        /// reply goes through the logging in Write(string) and ReadString().
        /// </summary>
        public System.Byte[] Query(System.Byte[] dataToWrite)
        {
            return m_delegate.Query(dataToWrite);
        }

        public string Query(string dataToWrite)
        {
            return m_delegate.Query(dataToWrite);
        }

        public System.Byte[] Query(System.Byte[] dataToWrite, System.Int32 countToRead)
        {
            return m_delegate.Query(dataToWrite, countToRead);
        }

        public string Query(string dataToWrite, System.Int32 countToRead)
        {
            return m_delegate.Query(dataToWrite, countToRead);
        }

        public System.Byte[] ReadByteArray()
        {
            return m_delegate.ReadByteArray();
        }

        public System.Byte[] ReadByteArray(System.Int32 countToRead)
        {
            return m_delegate.ReadByteArray(countToRead);
        }

        public NationalInstruments.VisaNS.StatusByteFlags ReadStatusByte()
        {
            return m_delegate.ReadStatusByte();
        }

        /// <summary>
        /// The log line is written only after the read returns, so a read that throws leaves no
        /// entry. acquireDataOscillo calls this in a loop until it throws, so each chunk of a curve
        /// transfer is logged as its own line.
        /// </summary>
        public string ReadString()
        {
            string result = m_delegate.ReadString();
            CLogApplication.Write("ReadString : " + result);
            return result;
        }

        /// <summary>
        /// Counted reads are not logged, unlike the parameterless overload.
        /// </summary>
        public string ReadString(System.Int32 countToRead)
        {
            return m_delegate.ReadString(countToRead);
        }

        public void ReadToFile(System.String fileName)
        {
            m_delegate.ReadToFile(fileName);
        }

        public void ReadToFile(System.String fileName, System.Int32 countToRead)
        {
            m_delegate.ReadToFile(fileName, countToRead);
        }

        public void Terminate()
        {
            m_delegate.Terminate();
        }

        public void Terminate(System.IAsyncResult asyncResult)
        {
            m_delegate.Terminate(asyncResult);
        }

        public NationalInstruments.VisaNS.MessageBasedSessionEventArgs WaitOnEvent(NationalInstruments.VisaNS.MessageBasedSessionEventType eventToWaitOn)
        {
            return m_delegate.WaitOnEvent(eventToWaitOn);
        }

        public NationalInstruments.VisaNS.MessageBasedSessionEventArgs WaitOnEvent(NationalInstruments.VisaNS.MessageBasedSessionEventType eventToWaitOn, System.Int32 timeout)
        {
            return m_delegate.WaitOnEvent(eventToWaitOn, timeout);
        }

        /// <summary>
        /// Byte writes are not logged; only the string overload is.
        /// </summary>
        public void Write(System.Byte[] data)
        {
            m_delegate.Write(data);
        }

        public void Write(string data)
        {
            // The log line is written before the command is sent, so a command that then fails to
            // send still appears in the log.
            CLogApplication.Write("Write : " + data);
            m_delegate.Write(data);
        }

        public void WriteFromFile(System.String fileName)
        {
            m_delegate.WriteFromFile(fileName);
        }

        public void WriteFromFile(System.String fileName, System.Int32 countToWrite)
        {
            m_delegate.WriteFromFile(fileName, countToWrite);
        }

        /// <summary>
        /// The class does not implement IDisposable, so a using block cannot call this. Callers
        /// must call it themselves to close the session.
        /// </summary>
        public void Dispose()
        {
            m_delegate.Dispose();
        }
    }
}
