using System;
using System.Globalization;
using System.Text;
using NationalInstruments.VisaNS;

namespace DorbeMex
{
    /// <summary>
    /// One instrument opened by resource name, with SCPI commands, queries and IEEE 488.2
    /// definite-length blocks ("#" + digit count + byte count + bytes).
    /// </summary>
    public class VisaInstrument
    {
        private MessageBasedSession m_session;

        public VisaInstrument(String resourceName)
        {
            m_session = (MessageBasedSession)ResourceManager.GetLocalManager().Open(resourceName);
        }

        public void SetTimeoutSeconds(Int32 seconds)
        {
            m_session.Timeout = seconds * 1000;
        }

        public void DoCommand(String command)
        {
            m_session.Write(command);
        }

        public StringBuilder DoQueryString(String query)
        {
            return new StringBuilder(m_session.Query(query));
        }

        public Double DoQueryValue(String query)
        {
            return Double.Parse(m_session.Query(query), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public Double[] DoQueryValues(String query)
        {
            String[] fields = m_session.Query(query).Split(',');
            Double[] values = new Double[fields.Length];
            for (Int32 i = 0; i < fields.Length; i++)
                values[i] = Double.Parse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture);
            return values;
        }

        /// <summary>
        /// Sends the query and returns the number of bytes of the block in its reply.
        /// </summary>
        public Int32 DoQueryIEEEBlock(String query, out Byte[] data)
        {
            m_session.Write(query);
            Byte[] reply = m_session.ReadByteArray();
            Int32 start = Array.IndexOf(reply, (Byte)'#');
            Int32 digits = reply[start + 1] - '0';
            Int32 length = Int32.Parse(Encoding.ASCII.GetString(reply, start + 2, digits));
            Int32 offset = start + 2 + digits;
            data = new Byte[length];
            Int32 done = Math.Min(length, reply.Length - offset);
            Array.Copy(reply, offset, data, 0, done);
            while (done < length)
            {
                // One byte more than the block is asked for, so that its terminator is read too.
                Byte[] more = m_session.ReadByteArray(length - done + 1);
                Int32 count = Math.Min(more.Length, length - done);
                Array.Copy(more, 0, data, done, count);
                done += count;
            }
            return length;
        }

        /// <summary>
        /// Sends the command followed by data as one block and returns the number of bytes of data.
        /// </summary>
        public Int32 DoCommandIEEEBlock(String command, Byte[] data)
        {
            String length = data.Length.ToString(CultureInfo.InvariantCulture);
            Byte[] header = Encoding.ASCII.GetBytes(command + " #" + length.Length + length);
            Byte[] message = new Byte[header.Length + data.Length + 1];
            header.CopyTo(message, 0);
            data.CopyTo(message, header.Length);
            message[message.Length - 1] = (Byte)'\n';
            m_session.Write(message);
            return data.Length;
        }
    }
}
