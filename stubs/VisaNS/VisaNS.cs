// Stand-in for NI's NationalInstruments.VisaNS, which no package registry serves. It holds only
// the members that the library calls, and talks over TCP to TCPIP[board]::host::INSTR (port 5025)
// and TCPIP[board]::host::port::SOCKET resources. The setting VISA_HOST (environment variable,
// "host" or "host:port") replaces the address of every TCPIP resource.
// Each frame is a kind byte, a 4-byte little-endian length and the data. To the device: 'W' a
// message, 'R' a read request (count, termination character enabled, termination character),
// 'C' clear, 'T' trigger, 'S' status byte request. From the device: 'D' read data, 'C' clear done,
// 'S' the status byte, 'Q' a service request. stubs/ScopeSim speaks the same framing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.VisaNS
{
    public enum AccessModes { NoLock = 0, ExclusiveLock = 1, SharedLock = 2 }

    public enum IOProtocol { Normal = 1, Ieee4882 = 4 }

    [Flags]
    public enum StatusByteFlags { MessageAvailable = 16, RequestingService = 64 }

    public enum MessageBasedSessionEventType { ServiceRequest = 1 }

    public enum EventMechanism { Queue = 1 }

    public class MessageBasedSessionEventArgs : EventArgs
    {
        public MessageBasedSessionEventArgs(MessageBasedSessionEventType eventType) { EventType = eventType; }

        public MessageBasedSessionEventType EventType { get; private set; }
    }

    public class ResourceManager
    {
        private static readonly ResourceManager m_local = new ResourceManager();

        public static ResourceManager GetLocalManager() { return m_local; }

        /// <summary>
        /// Every resource opens as a MessageBasedSession. NI's Open returns a session class that
        /// matches the interface type.
        /// </summary>
        public Session Open(String resourceName) { return new MessageBasedSession(resourceName); }
    }

    public class Session : IDisposable
    {
        private readonly TcpClient m_client = new TcpClient();
        private readonly NetworkStream m_stream;
        private readonly List<KeyValuePair<Byte, Byte[]>> m_frames = new List<KeyValuePair<Byte, Byte[]>>();
        private Boolean m_closed;
        protected Boolean m_serviceRequestsQueued;

        /// <summary>
        /// The VISA timeout in milliseconds.
        /// </summary>
        public Int32 Timeout { get; set; }

        protected Session(String resourceName, Int32 openTimeout)
        {
            Timeout = 2000;
            String[] parts = resourceName.Split(new String[] { "::" }, StringSplitOptions.None);
            String host = parts.Length > 1 ? parts[1] : "";
            Int32 port;
            if (parts.Length == 3 && parts[2].ToUpperInvariant() == "INSTR")
                port = 5025;
            else if (parts.Length == 4 && parts[3].ToUpperInvariant() == "SOCKET")
                port = Int32.Parse(parts[2]);
            else
                port = -1;
            if (!parts[0].ToUpperInvariant().StartsWith("TCPIP") || port < 0)
                throw new ApplicationException("VISA: resource not found: " + resourceName);

            String visaHost = Environment.GetEnvironmentVariable("VISA_HOST");
            if (!String.IsNullOrEmpty(visaHost))
            {
                String[] address = visaHost.Split(':');
                host = address[0];
                if (address.Length > 1) port = Int32.Parse(address[1]);
            }
            try
            {
                if (!m_client.ConnectAsync(host, port).Wait(openTimeout))
                    throw new ApplicationException("VISA: timeout opening " + resourceName);
            }
            catch (AggregateException ex)
            {
                throw new ApplicationException("VISA: cannot open " + resourceName, ex.InnerException);
            }
            m_stream = m_client.GetStream();
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
        }

        public void Dispose()
        {
            m_client.Close();
        }

        protected void Send(Char kind, Byte[] data)
        {
            Byte[] frame = new Byte[5 + data.Length];
            frame[0] = (Byte)kind;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            try
            {
                lock (m_stream) m_stream.Write(frame, 0, frame.Length);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("VISA: connection lost", ex);
            }
        }

        /// <summary>
        /// Waits for the first frame of that kind from the device and takes it out of the queue.
        /// </summary>
        protected Byte[] Take(Char kind, Int32 timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (m_frames)
            {
                while (true)
                {
                    Int32 index = m_frames.FindIndex(frame => frame.Key == kind);
                    if (index >= 0)
                    {
                        Byte[] data = m_frames[index].Value;
                        m_frames.RemoveAt(index);
                        return data;
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (m_closed)
                        throw new ApplicationException("VISA: connection lost");
                    if (left <= TimeSpan.Zero)
                        throw new ApplicationException("VISA: timeout expired before operation completed");
                    Monitor.Wait(m_frames, left);
                }
            }
        }

        protected void Discard(Char kind)
        {
            lock (m_frames) m_frames.RemoveAll(frame => frame.Key == kind);
        }

        private Byte[] ReadExactly(Int32 count)
        {
            Byte[] data = new Byte[count];
            for (Int32 done = 0; done < count; )
            {
                Int32 read = m_stream.Read(data, done, count - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            return data;
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    Byte[] head = ReadExactly(5);
                    Byte[] data = ReadExactly(BitConverter.ToInt32(head, 1));
                    lock (m_frames)
                    {
                        if (head[0] != 'Q' || m_serviceRequestsQueued)
                            m_frames.Add(new KeyValuePair<Byte, Byte[]>(head[0], data));
                        Monitor.PulseAll(m_frames);
                    }
                }
            }
            catch (Exception)
            {
                lock (m_frames)
                {
                    m_closed = true;
                    Monitor.PulseAll(m_frames);
                }
            }
        }
    }

    public class MessageBasedSession : Session
    {
        private readonly List<Task> m_started = new List<Task>();
        private readonly List<IAsyncResult> m_terminated = new List<IAsyncResult>();
        private Byte[] m_unsent = new Byte[0];

        public MessageBasedSession(String resourceName) : this(resourceName, AccessModes.NoLock, 2000) { }

        /// <summary>
        /// accessMode is ignored and no lock is taken, unlike NI-VISA, where ExclusiveLock or
        /// SharedLock keeps other sessions from the resource.
        /// </summary>
        public MessageBasedSession(String resourceName, AccessModes accessMode, Int32 openTimeout)
            : base(resourceName, openTimeout)
        {
            DefaultBufferSize = 4096;
            IOProtocol = IOProtocol.Normal;
            SendEndEnabled = true;
            TerminationCharacter = 10;
        }

        public Int32 DefaultBufferSize { get; set; }
        public IOProtocol IOProtocol { get; set; }
        public Boolean ReadToFileAppends { get; set; }
        /// <summary>
        /// When false, a write is held back and sent with the next write that ends the message.
        /// </summary>
        public Boolean SendEndEnabled { get; set; }
        public Byte TerminationCharacter { get; set; }
        public Boolean TerminationCharacterEnabled { get; set; }

        public Object GetService(Type serviceType)
        {
            return serviceType.IsInstanceOfType(this) ? this : null;
        }

        public void Write(Byte[] data)
        {
            Byte[] message = new Byte[m_unsent.Length + data.Length];
            m_unsent.CopyTo(message, 0);
            data.CopyTo(message, m_unsent.Length);
            // When SendEndEnabled is false, the bytes are held and only go out with the next write
            // made while it is true. In NI-VISA the bytes are sent at once and only the END
            // indicator is left off.
            m_unsent = SendEndEnabled ? new Byte[0] : message;
            if (SendEndEnabled) Send('W', message);
        }

        public void Write(String data) { Write(Encoding.ASCII.GetBytes(data)); }

        public void WriteFromFile(String fileName) { Write(File.ReadAllBytes(fileName)); }

        public void WriteFromFile(String fileName, Int32 countToWrite)
        {
            Byte[] data = new Byte[countToWrite];
            Array.Copy(File.ReadAllBytes(fileName), data, countToWrite);
            Write(data);
        }

        /// <summary>
        /// Reads at most countToRead bytes of the pending reply, up to its end or, when enabled,
        /// its termination character.
        /// </summary>
        public Byte[] ReadByteArray(Int32 countToRead)
        {
            Byte[] request = new Byte[6];
            BitConverter.GetBytes(countToRead).CopyTo(request, 0);
            request[4] = (Byte)(TerminationCharacterEnabled ? 1 : 0);
            request[5] = TerminationCharacter;
            Send('R', request);
            return Take('D', Timeout);
        }

        public Byte[] ReadByteArray() { return ReadByteArray(DefaultBufferSize); }

        public String ReadString(Int32 countToRead) { return Encoding.ASCII.GetString(ReadByteArray(countToRead)); }

        public String ReadString() { return ReadString(DefaultBufferSize); }

        public void ReadToFile(String fileName, Int32 countToRead)
        {
            Byte[] data = ReadByteArray(countToRead);
            using (FileStream file = new FileStream(fileName, ReadToFileAppends ? FileMode.Append : FileMode.Create))
                file.Write(data, 0, data.Length);
        }

        public void ReadToFile(String fileName) { ReadToFile(fileName, DefaultBufferSize); }

        public String Query(String dataToWrite)
        {
            Write(dataToWrite);
            return ReadString();
        }

        public String Query(String dataToWrite, Int32 countToRead)
        {
            Write(dataToWrite);
            return ReadString(countToRead);
        }

        public Byte[] Query(Byte[] dataToWrite)
        {
            Write(dataToWrite);
            return ReadByteArray();
        }

        public Byte[] Query(Byte[] dataToWrite, Int32 countToRead)
        {
            Write(dataToWrite);
            return ReadByteArray(countToRead);
        }

        /// <summary>
        /// The device drops its pending reply, and so does this session.
        /// </summary>
        public void Clear()
        {
            m_unsent = new Byte[0];
            Send('C', new Byte[0]);
            Take('C', Timeout);
            Discard('D');
        }

        public void AssertTrigger() { Send('T', new Byte[0]); }

        public StatusByteFlags ReadStatusByte()
        {
            Send('S', new Byte[0]);
            return (StatusByteFlags)Take('S', Timeout)[0];
        }

        public void EnableEvent(MessageBasedSessionEventType eventToEnable, EventMechanism mechanism) { m_serviceRequestsQueued = true; }

        public void DisableEvent(MessageBasedSessionEventType eventToDisable, EventMechanism mechanism) { m_serviceRequestsQueued = false; }

        public void DiscardEvent(MessageBasedSessionEventType eventToDiscard) { Discard('Q'); }

        public MessageBasedSessionEventArgs WaitOnEvent(MessageBasedSessionEventType eventToWaitOn, Int32 timeout)
        {
            // Without EnableEvent, Receive drops every 'Q' frame, so this waits the whole timeout
            // and then throws. NI-VISA reports at once that the event is not enabled.
            Take('Q', timeout);
            return new MessageBasedSessionEventArgs(eventToWaitOn);
        }

        public MessageBasedSessionEventArgs WaitOnEvent(MessageBasedSessionEventType eventToWaitOn) { return WaitOnEvent(eventToWaitOn, Timeout); }

        private IAsyncResult Start<T>(Func<T> operation, AsyncCallback callback, Object state)
        {
            Task<T> task = Task.Factory.StartNew(unused => operation(), state);
            if (callback != null) task.ContinueWith(done => callback(done));
            lock (m_started) m_started.Add(task);
            return task;
        }

        private T End<T>(IAsyncResult asyncResult)
        {
            lock (m_started)
            {
                m_started.Remove((Task)asyncResult);
                if (m_terminated.Remove(asyncResult))
                    throw new ApplicationException("VISA: the asynchronous operation was terminated");
            }
            return ((Task<T>)asyncResult).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginRead(Int32 count, AsyncCallback callback, Object state) { return Start(() => ReadByteArray(count), callback, state); }

        public IAsyncResult BeginRead(Int32 count) { return BeginRead(count, null, null); }

        public Byte[] EndReadByteArray(IAsyncResult asyncResult) { return End<Byte[]>(asyncResult); }

        public String EndReadString(IAsyncResult asyncResult) { return Encoding.ASCII.GetString(End<Byte[]>(asyncResult)); }

        public IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count, AsyncCallback callback, Object state)
        {
            Byte[] data = new Byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            return Start(() => { Write(data); return true; }, callback, state);
        }

        public IAsyncResult BeginWrite(Byte[] buffer, Int32 offset, Int32 count) { return BeginWrite(buffer, offset, count, null, null); }

        public IAsyncResult BeginWrite(String buffer, AsyncCallback callback, Object state)
        {
            Byte[] data = Encoding.ASCII.GetBytes(buffer);
            return BeginWrite(data, 0, data.Length, callback, state);
        }

        public IAsyncResult BeginWrite(String buffer) { return BeginWrite(buffer, null, null); }

        public void EndWrite(IAsyncResult asyncResult) { End<Boolean>(asyncResult); }

        /// <summary>
        /// The operation's End call then throws instead of returning its result.
        /// </summary>
        public void Terminate(IAsyncResult asyncResult)
        {
            // The task is not stopped: its read or write runs to the end, and only End throws.
            // NI-VISA aborts the transfer itself.
            lock (m_started)
                if (m_started.Contains((Task)asyncResult)) m_terminated.Add(asyncResult);
        }

        public void Terminate()
        {
            // Marks every operation begun and not yet ended, including ones whose task has already
            // finished.
            lock (m_started) m_terminated.AddRange(m_started);
        }
    }
}
