/*
 * Keeps one oscilloscope behind static methods on top of an NI-VISA message-based session. Connect
 * opens the resource and wraps it in a CMessageBasedSession. It then reads the *IDN? reply and
 * picks a driver object from its manufacturer and model fields. It hands that driver the session,
 * sends *RST and *CLS, and applies the driver's default configuration. Almost every other method
 * logs its own name, then forwards to that driver only while isConnected is true, and otherwise
 * throws OscilloException. All state is static, so the process drives one instrument at a time,
 * and Connect must succeed before the forwarding methods can be used.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using System.Windows.Forms;
using NationalInstruments.VisaNS;

namespace DorbeMex
{
    public class CNiVisaApp
    {
        /// <summary>
        /// Passed to SetNiVisaSession by the single-argument Connect, in the same slot where the
        /// three-argument overload passes commandsLatency.
        /// </summary>
        const int TIMEOUT = 200;

        /// <summary>
        /// The identification checks use Contains on "manufacturer,model" and stop at the first
        /// match, so this specific LeCroy model is tested before the generic "LECROY," prefix. Both
        /// lead to the same driver class.
        /// </summary>
        const string OSCILLO_LECROY_WR44MXIA = "LECROY,WR44MXI-A";
        const string OSCILLO_LECROY = "LECROY,";
        const string OSCILLO_TEKTRO_DPO4034 = "TEKTRONIX,DPO4034";
        const string OSCILLO_AGILENT_MSO6032 = "AGILENT TECHNOLOGIES,MSO6032A";
        const string OSCILLO_AGILENT_MSO6034 = "AGILENT TECHNOLOGIES,MSO6034A";
        /// <summary>
        /// Ends in "B", so an MSO7054A reply passes this test and is caught by the next constant.
        /// Both map to COscillo_Agilent_MSO7054.
        /// </summary>
        const string OSCILLO_AGILENT_MSO7054 = "AGILENT TECHNOLOGIES,MSO7054B";
        const string OSCILLO_AGILENT_MSO7054A = "AGILENT TECHNOLOGIES,MSO7054A";
        /// <summary>
        /// With no suffix, any reply whose model field contains "DSO7054" matches here through
        /// Contains.
        /// </summary>
        const string OSCILLO_AGILENT_DSO7054 = "AGILENT TECHNOLOGIES,DSO7054";

        /// <summary>
        /// Wrapper session shared with the driver in m_oscillo. The Timeout accessors and
        /// ResetSession use it directly.
        /// </summary>
        static CMessageBasedSession m_mbSession;
        /// <summary>
        /// Kept so ResetSession can reopen the same resource without the caller passing it again.
        /// </summary>
        static String m_OscilloConnection;

        /// <summary>
        /// Driver chosen from the *IDN? reply. It stays non-null after Close, which matters to
        /// SendCommand.
        /// </summary>
        static COscillo m_oscillo;
        /// <summary>
        /// Gate checked by the forwarding methods. Connect sets it only after *RST and *CLS, and
        /// Close and ResetSession clear it.
        /// </summary>
        static bool isConnected = false;

        

        public static void Connect(String OscilloConnection)
        {
            CLogApplication.Write("Connect(string)");

            m_OscilloConnection = OscilloConnection;

            MessageBasedSession mbSession;

            // open oscilloscope

            try
            {
                // The cast fails for a resource that is not message-based, and the catch below
                // turns that failure into OscilloException.
                mbSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(m_OscilloConnection);
                m_mbSession = new CMessageBasedSession(mbSession);
            }

            catch (Exception e)
            {
                // Logs the inner exception plus the outer stack trace, or only the stack trace.
                // The original exception is not attached to the OscilloException thrown
                // afterwards.
                if (e.InnerException != null)
                    CLogApplication.Write("EXCEPTION Connect(string) : " + e.InnerException.ToString() + "\r\n" + e.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION Connect(string) : " + e.StackTrace);

                throw new OscilloException("Oscilloscope connection problem");
            }

            CLogApplication.Write("*IDN?");
            // The reply is read right after the write. ReadString waits up to the session's
            // current timeout, which this overload leaves unchanged.
            m_mbSession.Write("*IDN?");
            String osc_name = m_mbSession.ReadString();

            CLogApplication.Write("Oscillo : " + osc_name);

            //to alow this full version "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37.2012072400"
            //or this small version -> "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37.2012072400"
            String[] toParse = osc_name.Split(new char[] { ',' });
            // From "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37.2012072400" this gives "AGILENT
            // TECHNOLOGIES,MSO6032A". A reply without a comma makes toParse[1] throw
            // IndexOutOfRangeException instead of OscilloException.
            String brandName = toParse[0] + "," + toParse[1];

            // check if oscilloscope is supported
            if (brandName.Contains(OSCILLO_LECROY_WR44MXIA))
                m_oscillo = new COscillo_Lecroy_WR44MXIA();
            else if (brandName.Contains(OSCILLO_LECROY))
                m_oscillo = new COscillo_Lecroy_WR44MXIA();
            else if (brandName.Contains(OSCILLO_TEKTRO_DPO4034))
                m_oscillo = new COscillo_Tektro_DPO4034();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO6032))
                m_oscillo = new COscillo_Agilent_MSO6032();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO6034))
                m_oscillo = new COscillo_Agilent_MSO6032();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO7054))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO7054A))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else if (brandName.Contains(OSCILLO_AGILENT_DSO7054))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else
                throw new OscilloException("Oscilloscope not supported");


            // The driver receives the session before the reset below, and all later traffic goes
            // through this shared wrapper.
            m_oscillo.SetNiVisaSession(m_mbSession, TIMEOUT);

            CLogApplication.Write("*RST");
            // IEEE 488.2 common commands: *RST returns the instrument to its reset state and *CLS
            // clears its status registers. DefaultConfig then builds the driver's setup on top of
            // that known state.
            m_mbSession.Write("*RST");
            CLogApplication.Write("*CLS");
            m_mbSession.Write("*CLS");

            // Must be set before DefaultConfig, because DefaultConfig throws while the flag is
            // false.
            isConnected = true;

            DefaultConfig();

        }

        /// <summary>
        /// Same sequence as Connect(String). The only differences are that the session timeout is
        /// set before *IDN? is read, and that commandsLatency is passed to the driver in place of
        /// TIMEOUT.
        /// </summary>
        public static void Connect(String OscilloConnection, Int32 connectionTimeout, Int32 commandsLatency)
        {
            CLogApplication.Write("Connect(string,int,int)");

            m_OscilloConnection = OscilloConnection;
            MessageBasedSession mbSession;

            try
            {
                mbSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(m_OscilloConnection);
                m_mbSession = new CMessageBasedSession(mbSession);
            }

            catch (Exception e)
            {
                if (e.InnerException != null)
                    CLogApplication.Write("EXCEPTION Connect(string,int,int) : " + e.InnerException.ToString() + "\r\n" + e.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION Connect(string,int,int) : " + e.StackTrace);

                throw new OscilloException("Oscilloscope connection problem");
            }

            // Set before the identification query, so the *IDN? read already waits up to
            // connectionTimeout.
            m_mbSession.Timeout = connectionTimeout;

            CLogApplication.Write("*IDN?");
            m_mbSession.Write("*IDN?");
            String osc_name = m_mbSession.ReadString();

            CLogApplication.Write("Oscillo : " + osc_name);

            //to alow this full version "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37.2012072400"
            //or this small version -> "AGILENT TECHNOLOGIES,MSO6032A,MY52090089,6.37.2012072400"
            String[] toParse = osc_name.Split(new char[] { ',' });
            // Same parsing and driver choice as the single-argument Connect.
            String brandName = toParse[0] + "," + toParse[1];

            // check if oscilloscope is supported
            if (brandName.Contains(OSCILLO_LECROY_WR44MXIA))
                m_oscillo = new COscillo_Lecroy_WR44MXIA();
            else if (brandName.Contains(OSCILLO_LECROY))
                m_oscillo = new COscillo_Lecroy_WR44MXIA();
            else if (brandName.Contains(OSCILLO_TEKTRO_DPO4034))
                m_oscillo = new COscillo_Tektro_DPO4034();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO6032))
                m_oscillo = new COscillo_Agilent_MSO6032();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO6034))
                m_oscillo = new COscillo_Agilent_MSO6032();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO7054))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else if (brandName.Contains(OSCILLO_AGILENT_MSO7054A))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else if (brandName.Contains(OSCILLO_AGILENT_DSO7054))
                m_oscillo = new COscillo_Agilent_MSO7054();
            else
                throw new OscilloException("Oscilloscope not supported");


            // The driver receives the caller's latency here, where the single-argument overload
            // passes TIMEOUT.
            m_oscillo.SetNiVisaSession(m_mbSession, commandsLatency);

            CLogApplication.Write("*RST");
            m_mbSession.Write("*RST");
            CLogApplication.Write("*CLS");
            m_mbSession.Write("*CLS");

            isConnected = true;

            DefaultConfig();

        }

        /// <summary>
        /// The type argument is ignored; the driver is chosen only from the *IDN? reply.
        /// </summary>
        public static void Connect(String OscilloConnection, Int32 type)
        {
            Connect(OscilloConnection);
        }

        /// <summary>
        /// type is ignored here too; the timeout and latency go to the three-argument overload.
        /// </summary>
        public static void Connect(String OscilloConnection, Int32 type, 
                                Int32 connectionTimeout, Int32 commandsLatency)
        {
            Connect(OscilloConnection, connectionTimeout, commandsLatency);
        }

        /// <summary>
        /// Public, so callers can restore the driver's default setup at any time. Connect and Close
        /// also call it.
        /// </summary>
        public static void DefaultConfig()
        {
            CLogApplication.Write("DefaultConfig()");

            if (isConnected)
                m_oscillo.DefaultConfig();
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Clears and disposes the current session, then reopens through the single-argument
        /// Connect. After this, the driver gets TIMEOUT and the session timeout is no longer set to
        /// any earlier connectionTimeout. Called before any Connect, m_mbSession is null.
        /// </summary>
        public static void ResetSession()
        {
            CLogApplication.Write("ResetSession()");

            m_mbSession.Clear();
            m_mbSession.Dispose();
            // Cleared before reconnecting, so if Connect throws, the forwarding methods refuse to
            // run.
            isConnected = false;
            Connect(m_OscilloConnection);
        }

        /// <summary>
        /// DefaultConfig runs first and throws when not connected, so a second Close fails before
        /// touching the disposed session. The instrument is left in its default configuration
        /// before the session is released.
        /// </summary>
        public static void Close()
        {
            CLogApplication.Write("Close()");

            DefaultConfig();
          
                m_mbSession.Clear();
                m_mbSession.Dispose();
            

            isConnected = false;
        }

        /// <summary>
        /// Like the methods that follow, this only logs and forwards to the driver. What the source
        /// number means is decided by the driver.
        /// </summary>
        public static void ConfigureMeasurementSource(Int32 source)
        {
            CLogApplication.Write("ConfigureMeasurementSource(int)");

            if (isConnected)
                m_oscillo.ConfigureMeasurementSource(source);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Driver-defined acquisition of one channel into fileName.
        /// </summary>
        public static void acquireDataAndWrite(Int32 channel, String fileName)
        {
            CLogApplication.Write("acquireDataAndWrite(int,string)");

            
            if (isConnected)
                m_oscillo.acquireDataAndWrite(channel, fileName);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// The center flag is passed unchanged to the driver's overload.
        /// </summary>
        public static void acquireDataAndWrite(Int32 channel, String fileName, Boolean center)
        {
            CLogApplication.Write("acquireDataAndWrite(int,string,bool)");

        
            if (isConnected)
                m_oscillo.acquireDataAndWrite(channel, fileName, center);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Returns the driver's list of double arrays as it is; this method does not read or copy
        /// it.
        /// </summary>
        public static List<Double[]> acquireDataAndWrite2(Int32 channel, String fileName)
        {
            CLogApplication.Write("acquireDataAndWrite2(int,string)");

           
            if (isConnected)
                return m_oscillo.acquireDataAndWrite2(channel, fileName);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        public static List<Double[]> acquireDataAndWrite2(Int32 channel, String fileName, Boolean center)
        {
            CLogApplication.Write("acquireDataAndWrite2(int,string,bool)");

            
            if (isConnected)
                return m_oscillo.acquireDataAndWrite2(channel, fileName, center);
            else
                throw new OscilloException("Oscilloscope not connected");
        }


        /// <summary>
        /// The Int32 result comes straight from the driver.
        /// </summary>
        public static Int32 acquireWriteNoReset(Int32 channel, String fileName)
        {
            CLogApplication.Write("acquireWriteNoReset(int,string)");

            
            if (isConnected)
                return m_oscillo.acquireWriteNoReset(channel, fileName);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Time-base position and range stay strings, so their format is whatever the driver sends
        /// to the instrument.
        /// </summary>
        public static void configureTriggerCH1(String timeBasePos, String timeBaseRange)
        {
            CLogApplication.Write("configureTriggerCH1(string,string)");

            if (isConnected)
                m_oscillo.configureTriggerCH1(timeBasePos, timeBaseRange);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Adds an amplitude string for the channel 1 trigger setup.
        /// </summary>
        public static void configureTriggerCH1(String timeBasePos, String timeBaseRange, String amplitude)
        {
            CLogApplication.Write("configureTriggerCH1(string,string,string)");

            if (isConnected)
                m_oscillo.configureTriggerCH1(timeBasePos, timeBaseRange,amplitude);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Channel 2 counterpart; no overload without amplitude exists for it.
        /// </summary>
        public static void configureTriggerCH2(String timeBasePos, String timeBaseRange, String amplitude)
        {
            CLogApplication.Write("configureTriggerCH2(string,string,string)");

            if (isConnected)
                m_oscillo.configureTriggerCH2(timeBasePos, timeBaseRange, amplitude);
            else
                throw new OscilloException("Oscilloscope not connected");
        }


        /// <summary>
        /// Checks m_oscillo instead of isConnected, so after Close, or a failed reconnect with an
        /// earlier driver still set, the command is still forwarded to the driver. With receive
        /// set, the driver's reply string is returned.
        /// </summary>
        public static String SendCommand(String cmd, bool receive)
        {
            CLogApplication.Write("SendCommand(string,bool)");

            if (m_oscillo != null)
                return m_oscillo.SendCommand(cmd,receive);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Takes no channel, so the measured source is whatever ConfigureMeasurementSource or the
        /// driver last selected.
        /// </summary>
        public static Double GetRMS()
        {
            CLogApplication.Write("GetRMS()");

            if (isConnected)
                return m_oscillo.GetRMS();
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Returns the driver's value for the given channel.
        /// </summary>
        public static Double GetVMAX(Int32 channel)
        {
            CLogApplication.Write("GetVMAX(int)");

            if (isConnected)
                return m_oscillo.GetVMAX(channel);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Private and not called anywhere in this class.
        /// </summary>
        static Double ReadDouble()
        {
            CLogApplication.Write("ReadDouble()");

            if (isConnected)
                return m_oscillo.ReadDouble();
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Forwards Single to the driver while connected.
        /// </summary>
        public static void Single()
        {
            CLogApplication.Write("Single()");

            if (isConnected)
                m_oscillo.Single();
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Forwards the channel number to the driver as it is.
        /// </summary>
        public static void ShowChannel(Int32 channel)
        {
            CLogApplication.Write("ShowChannel(int)");

            if (isConnected)
                m_oscillo.ShowChannel(channel);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Counterpart of ShowChannel for the same channel numbering.
        /// </summary>
        public static void HideChannel(Int32 channel)
        {
            CLogApplication.Write("HideChannel(int)");

            if (isConnected)
                m_oscillo.HideChannel(channel);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Changes only the time-base range; the trigger methods above also take a position.
        /// </summary>
        public static void TimeRange(String timeBaseRange)
        {
            CLogApplication.Write("TimeRange(string)");

            if (isConnected)
                m_oscillo.TimeRange(timeBaseRange);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// Forwards the channel to the driver's amplitude adjustment.
        /// </summary>
        public static void AdjustAmplitude(Int32 channel)
        {
            CLogApplication.Write("AdjustAmplitude(int)");

            if (isConnected)
                m_oscillo.AdjustAmplitude(channel);
            else
                throw new OscilloException("Oscilloscope not connected");
        }

        /// <summary>
        /// No connection check: it reads the wrapper session directly, so it throws
        /// NullReferenceException before any Connect.
        /// </summary>
        public static Int32 GetTimeOut()
        {
            CLogApplication.Write("GetTimeOut()");

            return m_mbSession.Timeout;
        }

        /// <summary>
        /// Also unchecked. ResetSession and a later Connect(String) open a new session, so a value
        /// set here does not carry over to it.
        /// </summary>
        public static void SetTimeOut(Int32 value)
        {
            CLogApplication.Write("SetTimeOut(int)");

            m_mbSession.Timeout = value;
        }

        /// <summary>
        /// Blocks for as long as the driver's WaitUntilIsReady does.
        /// </summary>
        public static void WaitUntilIsReady()
        {
            CLogApplication.Write("WaitUntilIsReady()");

            if (isConnected)
                m_oscillo.WaitUntilIsReady();
            else
                throw new OscilloException("Oscilloscope not connected");

        }

        /// <summary>
        /// Does not depend on a connection. It re-runs CLogApplication.Initialize on every call
        /// before setting Enabled.
        /// </summary>
        public static void EnableLog(Boolean enabled)
        {
            CLogApplication.Initialize();
            CLogApplication.Enabled = enabled;
        }
    }
}
