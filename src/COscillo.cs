/*
 * Base class for oscilloscope drivers that send text commands over a message-based session stored
 * by SetNiVisaSession, which must be called before any other member. Subclasses supply the model
 * commands and acquireDataOscillo, which returns samples as {time, value} pairs. The shared
 * helpers here take those samples, optionally centre the values, and write one "time,value" line
 * per sample with dot decimals. On failure they log through CLogApplication and call
 * CNiVisaApp.ResetSession, except acquireWriteNoReset, which clears the session. They report
 * failure by returning null or 0 in place of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DorbeMex
{
    public abstract class COscillo
    {
        /// <summary>
        /// Every command in this class and in its subclasses goes through this session, so it stays
        /// null until SetNiVisaSession runs.
        /// </summary>
        protected CMessageBasedSession m_mbSession;
        /// <summary>
        /// Stored as given. The subclasses pass it to Thread.Sleep, so it is a wait in milliseconds
        /// after a capture is armed.
        /// </summary>
        protected int m_timeout;

        public void SetNiVisaSession(CMessageBasedSession MyNiVisaSession, int Timeout)
        {
            m_mbSession = MyNiVisaSession;
            m_timeout = Timeout;

        }

        /// <summary>
        /// Logs the command and the flag, then writes the command. It reads one reply only when
        /// receive is true; otherwise it returns an empty string without reading.
        /// </summary>
        public String SendCommand(string cmd, bool receive)
        {
            CLogApplication.Write("SendCommand(string,bool) : " + cmd + " - " + receive.ToString());
            string APIret = "";
            m_mbSession.Write(cmd);
            if (receive)
            {
                APIret = m_mbSession.ReadString();
            }
            return APIret;
        }

        public abstract void DefaultConfig();
        public abstract void configureTriggerCH1(string timeBasePos, string timeBaseRange);
        public abstract void configureTriggerCH1(string timeBasePos, string timeBaseRange, string amplitude);
        public abstract void configureTriggerCH2(string timeBasePos, string timeBaseRange, string amplitude);

        public abstract Double GetRMS();
        public abstract Double GetVMAX(int channel);
        public abstract List<Double[]> acquireDataOscillo(int channel);


        /// <summary>
        /// Writes one "time,value" line per sample with the values always shifted by half of (max +
        /// min), which centres the trace on zero. Example: max 3 and min -1 give 2, so every value
        /// drops by 1 and the trace spans -2..2. On any failure it logs and resets the session
        /// instead of throwing.
        /// </summary>
        public void acquireDataAndWrite(int channel, string fileName)
        {
            try
            {
                List<Double[]> acquiredData = acquireDataOscillo(channel);

                // The scan is seeded from sample 0, so an empty acquisition throws here and goes
                // to the catch before any file is opened.
                double maxVal = acquiredData[0][1];
                double minVal = acquiredData[0][1];
                for (int i = 1; i < acquiredData.Count; ++i)
                {
                    if (acquiredData[i][1] > maxVal)
                        maxVal = acquiredData[i][1];
                    if (acquiredData[i][1] < minVal)
                        minVal = acquiredData[i][1];
                }
                double sum = maxVal + minVal;

                // The file is overwritten, not appended to.
                StreamWriter stream = new StreamWriter(fileName);
                foreach (Double[] data in acquiredData)
                {
                    // Replace forces dot decimals in both columns under any culture, so the comma
                    // only separates time from value. For example, a value of 0,5 under a comma
                    // culture is written as 0.5.
                    stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + ((data[1] - sum / 2)).ToString().Replace(",", "."));
                }
                stream.Close();

            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite(int,string) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite(int,string) : " + ex.StackTrace);
                CNiVisaApp.ResetSession();
            }
        }

        /// <summary>
        /// Gives the same output as the two-argument overload when center is true, and raw values
        /// when it is false. Unlike that overload, it opens and truncates the file before the
        /// samples are examined.
        /// </summary>
        public void acquireDataAndWrite(int channel, string fileName, bool center)
        {
            try
            {
                List<Double[]> acquiredData = acquireDataOscillo(channel);
                StreamWriter stream = new StreamWriter(fileName);

                if (center)
                {
                    double maxVal = acquiredData[0][1];
                    double minVal = acquiredData[0][1];
                    for (int i = 1; i < acquiredData.Count; ++i)
                    {
                        if (acquiredData[i][1] > maxVal)
                            maxVal = acquiredData[i][1];
                        if (acquiredData[i][1] < minVal)
                            minVal = acquiredData[i][1];
                    }
                    double sum = maxVal + minVal;

                    foreach (Double[] data in acquiredData)
                    {
                        stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + ((data[1] - sum / 2)).ToString().Replace(",", "."));
                    }
                }
                else
                {
                    // Raw values as acquired. On this branch an empty acquisition produces an
                    // empty file and no exception.
                    foreach (Double[] data in acquiredData)
                    {
                        stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + (data[1]).ToString().Replace(",", "."));
                    }
                }

                stream.Close();

            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite(int,string,bool) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite(int,string,bool) : " + ex.StackTrace);
                CNiVisaApp.ResetSession();
            }
        }

        /// <summary>
        /// Writes the same centred file as acquireDataAndWrite and also returns the samples.
        /// Centring exists only in the written text, so the returned list keeps the raw values.
        /// Returns null after any failure.
        /// </summary>
        public List<Double[]> acquireDataAndWrite2(int channel, string fileName)
        {
            try
            {
                List<Double[]> acquiredData = acquireDataOscillo(channel);

                double maxVal = acquiredData[0][1];
                double minVal = acquiredData[0][1];
                for (int i = 1; i < acquiredData.Count; ++i)
                {
                    if (acquiredData[i][1] > maxVal)
                        maxVal = acquiredData[i][1];
                    if (acquiredData[i][1] < minVal)
                        minVal = acquiredData[i][1];
                }
                double sum = maxVal + minVal;

                StreamWriter stream = new StreamWriter(fileName);
                foreach (Double[] data in acquiredData)
                {
                    stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + ((data[1] - sum / 2)).ToString().Replace(",", "."));
                }
                stream.Close();

                return acquiredData;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite2(int,string) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite2(int,string) : " + ex.StackTrace);
                CNiVisaApp.ResetSession();
            }
            return null;
        }

        /// <summary>
        /// Takes the center choice of the three-argument writer and also returns the raw samples.
        /// Returns null after any failure, so callers must check for it.
        /// </summary>
        public List<Double[]> acquireDataAndWrite2(int channel, string fileName, bool center)
        {
            try
            {
                List<Double[]> acquiredData = acquireDataOscillo(channel);
                StreamWriter stream = new StreamWriter(fileName);

                if (center)
                {
                    double maxVal = acquiredData[0][1];
                    double minVal = acquiredData[0][1];
                    for (int i = 1; i < acquiredData.Count; ++i)
                    {
                        if (acquiredData[i][1] > maxVal)
                            maxVal = acquiredData[i][1];
                        if (acquiredData[i][1] < minVal)
                            minVal = acquiredData[i][1];
                    }
                    double sum = maxVal + minVal;

                    foreach (Double[] data in acquiredData)
                    {
                        stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + ((data[1] - sum / 2)).ToString().Replace(",", "."));
                    }
                }
                else
                {
                    foreach (Double[] data in acquiredData)
                    {
                        stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + (data[1]).ToString().Replace(",", "."));
                    }
                }

                stream.Close();
                return acquiredData;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite2(int,string,bool) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireDataAndWrite2(int,string,bool) : " + ex.StackTrace);
                CNiVisaApp.ResetSession();
            }

            return null;
        }

        /// <summary>
        /// Writes raw values and returns the sample count. On failure it clears the session without
        /// resetting it and returns 0, which is also what an empty acquisition returns.
        /// </summary>
        public int acquireWriteNoReset(int channel, string fileName)
        {
            try
            {
                List<Double[]> acquiredData = acquireDataOscillo(channel);

                StreamWriter stream = new StreamWriter(fileName);
                foreach (Double[] data in acquiredData)
                {
                    stream.WriteLine(data[0].ToString().Replace(",", ".") + "," + (data[1]).ToString().Replace(",", "."));
                }
                stream.Close();

                return acquiredData.Count;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireWriteNoReset(int,string) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireWriteNoReset(int,string) : " + ex.StackTrace);
                // Only the session's own Clear is called here, so the session object held by this
                // instance stays in use.
                m_mbSession.Clear();
            }
            return 0;
        }

        /// <summary>
        /// Does nothing by default. A subclass overrides it when it can select which channel the
        /// measurements read.
        /// </summary>
        public virtual void ConfigureMeasurementSource(int source) { }
        public abstract void Single();
        public abstract void ShowChannel(int channel);
        public abstract void HideChannel(int channel);
        public abstract void TimeRange(string timeBaseRange);
        public abstract void AdjustAmplitude(int channel);
        /// <summary>
        /// Each model reads one reply from the session and parses it as a number.
        /// </summary>
        public abstract Double ReadDouble();
        /// <summary>
        /// Does nothing by default, so callers can invoke it on every model.
        /// </summary>
        public virtual void WaitUntilIsReady() { }
    }
}
