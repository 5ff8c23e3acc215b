using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DorbeMex
{
    /// <summary>
    /// Tektronix DPO4034 driver. Every method writes SCPI text through m_mbSession, and measurement
    /// results come back through ReadDouble. Methods that change the measurement source usually put
    /// it back to CH2, since GetRMS and DefaultConfig expect CH2 as the resting source.
    /// </summary>
    class COscillo_Tektro_DPO4034 : COscillo
    {
        #region FUNCTIONS
        /// <summary>
        /// Acquire a set of data from the oscillo.
        /// </summary>
        /// <param name="channel">Channel number to determine wich curve do you want to get.</param>
        /// <returns>Array containing datas of the curve.</returns>
        public override List<double[]> acquireDataOscillo(int channel)
        {
            // Each element is a two-value array holding {time in seconds, voltage in volts}. Its
            // index matches the sample's position in the CURVE? reply.
            List<double[]> result = new List<double[]>();
            m_mbSession.Write("DATA:ENCdg ASCII");    // set the data encoding format
            m_mbSession.Write("DATA:SOURCE CH" + channel);       // set the data source
            // The record length and the transfer window (START 1 to STOP 10000) must match.
            // Otherwise the reply would hold fewer points than requested, or the window would
            // reach past the record.
            m_mbSession.Write("HORizontal:RECOrdlength 10000");   // set the horizontal record length
            m_mbSession.Write("DATA:START 1");		// first data point of waveform transfer 
            m_mbSession.Write("DATA:STOP 10000");		// last data point of waveform transfer

            //Once all the oscillo variables are set, wait for the end of oscillo reconfiguration 
            WaitUntilIsReady();


            // acquire waveform data
            m_mbSession.Write("CURVE?");  // starts data transfer from the selected channel

            // Reads are added to this string until ReadString throws. A timeout after the last
            // chunk is the only way out of the loop, so exactly one exception is logged on every
            // normal capture.
            string str = "";
            try
            {
                // This loop has no exit condition. The capture takes at least one session timeout,
                // and a reply that keeps streaming keeps the loop running.
                while (true)
                {
                    str += m_mbSession.ReadString();
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged and not rethrown. Whatever text arrived before it is
                // still parsed, so a partial read produces a shorter curve instead of an error.
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION acquireDataOscillo(int) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION acquireDataOscillo(int) : " + ex.StackTrace);
            }

            // An empty reply splits into one empty string. Double.Parse then throws on it, outside
            // the try block.
            string[] split_str = str.Split(',');    // saves each data value into a string, separated by a comma


            // query the scale factor of the y-axis
            m_mbSession.Write("WFMPRE:YMULT?");
            // The YMULT? and XINC? replies are read after the curve, so they describe the waveform
            // settings in force at this point.
            double voltageMultiplicationFactor = ReadDouble();

            // now query the time scaling factor
            m_mbSession.Write("WFMPRE:XINC?");
            // Time for each point is XINC multiplied by the point index. For example, with XINC =
            // 4e-10, point 2500 is at 1e-6 s. The first point is always at time 0, whatever the
            // trigger position.
            double timestepMultiplicationFactor = ReadDouble();
            int index = 0;
            System.Globalization.NumberStyles NumberStyle = System.Globalization.NumberStyles.AllowLeadingWhite |
                                                            System.Globalization.NumberStyles.AllowTrailingWhite |
                                                            System.Globalization.NumberStyles.AllowLeadingSign |
                                                            System.Globalization.NumberStyles.AllowTrailingSign |
                                                            System.Globalization.NumberStyles.AllowDecimalPoint |
                                                            System.Globalization.NumberStyles.AllowThousands |
                                                            System.Globalization.NumberStyles.AllowExponent;
            foreach (string strNb in split_str)
            {
                double[] pt = new double[2];
                pt[0] = timestepMultiplicationFactor * index;    // scalling the value
                // Points are replaced by commas because parsing uses fr-FR's comma decimal,
                // whatever the current culture is. For example, a raw value of 25 with YMULT =
                // 0.004 gives 0.1 V.
                pt[1] = Double.Parse(strNb.Replace(" ", "").Replace(".", ","), NumberStyle, System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) * voltageMultiplicationFactor; // scalling the value
                result.Add(pt);
                index++;
            }
            return result;
        }

        /// <summary>
        /// Configure the oscillo to measurement of another source.
        /// </summary>
        /// <param name="source">Number of the source for the next measurements.</param>
        public override void ConfigureMeasurementSource(int source)
        {
            m_mbSession.Write("MEASU:IMM:SOU CH" + source); // to do that, oscillo must know the channel where signal comes in.
        }

        /// <summary>
        /// Configure oscillo to a default configuration working with phase meter.
        /// </summary>
        public override void DefaultConfig()
        {
            // Acquisition is stopped before the channels and trigger are reconfigured, and
            // restarted only after the time base is set at the end.
            m_mbSession.Write("ACQ:STOPA RUNSTOP");
            m_mbSession.Write("ACQ:STATE STOP");
            WaitUntilIsReady();
            //Trigger causes
            m_mbSession.Write("TRIG:A:MODE AUTO");      // activate A trigger in auto mode to see the triggered curve without applying a signal
            //Active channels
            m_mbSession.Write("SELECT:CH1 OFF");
            m_mbSession.Write("SELECT:CH2 ON");
            WaitUntilIsReady();
            //Configure it
            m_mbSession.Write("CH2:SCA 5");          // Vertical scale in Volt for channels 2
            m_mbSession.Write("TRIG:A:EDGE:SOURCE CH2");        // active trigg source in deposed channel 2
            m_mbSession.Write("TRIG:A:EDGE:SLOPE RISE");        // positiv front
            m_mbSession.Write("TRIG:A:LEVEL 0");
            m_mbSession.Write("MEASU:IMM:SOU CH2");
            WaitUntilIsReady();
            m_mbSession.Write("CH1:OFFSET 0");
            m_mbSession.Write("CH2:OFFSET 0");
            WaitUntilIsReady();
            // 1e-6 s per division.
            m_mbSession.Write("HORI:SCA 1e-6");          // second o microsecond for the horizontal scaling         
            m_mbSession.Write("ACQ:STATE RUN");
            WaitUntilIsReady();
        }

        /// <summary>
        /// Configure channel 1 and hide channel 2.
        /// </summary>
        /// <param name="timeBasePos">Horizontale position of the starting point.</param>
        /// <param name="timeBaseRange">horizontale scale range to display.</param>
        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange)
        {
            // display
            m_mbSession.Write("HORI:DEL:TIME " + timeBasePos);  // horizontal delay - position of the starting point
            m_mbSession.Write("SELECT:CH1 ON");     // show channel 1
            m_mbSession.Write("SELECT:CH2 OFF");    // hide channel 2
            m_mbSession.Write("HORI:SCA " + timeBaseRange);     // horizontal scale - time range for a full screen display
            m_mbSession.Write("MEASU:IMM:SOU CH1");
            m_mbSession.Write("MEASU:IMM:TYP RMS");
            m_mbSession.Write("MEASU:IMM:VAL?");
            // Reads the RMS value on CH1 at whatever vertical scale is already set. That value
            // then sets the new scale.
            double amplitude = ReadDouble();
            // The scale is set to half the RMS value, in volts per division. For example, 10 V RMS
            // gives 5 V/div. The comma is replaced because the number is formatted in the current
            // culture and the instrument needs a point.
            m_mbSession.Write("CH1:SCA " + (amplitude / 2.0).ToString().Replace(",", "."));
            // config input trigger using the external input
            m_mbSession.Write("TRIG:A:EDGE:SOURCE EXT");  // input signal is trigger
            m_mbSession.Write("TRIG:A:EDGE:SLOPE FALL");  // trigger on falling edge
            m_mbSession.Write("TRIG:A:LEVEL 1");       // trigger at 1V
            m_mbSession.Write("TRIG:A:MODE NORM");     // trigger mode on normal
            WaitUntilIsReady();
            // Extra settling time after the *WAI. m_timeout is used here as a delay in
            // milliseconds.
            Thread.Sleep(m_timeout);

        }

        /// <summary>
        /// Configure channel 1 and hide channel 2.
        /// </summary>
        /// <param name="timeBasePos">Horizontale position of the starting point.</param>
        /// <param name="timeBaseRange">horizontale scale range to display.</param>
        /// <param name="amplitude">Channel amplitude.</param>
        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange, string amplitude)
        {
            // display
            m_mbSession.Write("HORI:DEL:TIME " + timeBasePos);  // horizontal delay - position of the starting point
            m_mbSession.Write("SELECT:CH1 ON");     // show channel 1
            m_mbSession.Write("SELECT:CH2 OFF");    // hide channel 2
            m_mbSession.Write("HORI:SCA " + timeBaseRange);     // horizontal scale - time range for a full screen display
            m_mbSession.Write("CH1:SCA " + amplitude.Replace(",", "."));
            // config input trigger using the external input
            m_mbSession.Write("TRIG:A:EDGE:SOURCE EXT");  // input signal is trigger
            m_mbSession.Write("TRIG:A:EDGE:SLOPE FALL");  // trigger on falling edge
            m_mbSession.Write("TRIG:A:LEVEL 1");       // trigger at 1V
            m_mbSession.Write("TRIG:A:MODE NORM");     // trigger mode on normal
            WaitUntilIsReady();
            Thread.Sleep(m_timeout);
        }

        /// <summary>
        /// Configure channel 2 and hide channel 1.
        /// </summary>
        /// <param name="timeBasePos">Horizontale position of the starting point.</param>
        /// <param name="timeBaseRange">horizontale scale range to display.</param>
        /// <param name="amplitude">Channel amplitude.</param>
        public override void configureTriggerCH2(string timeBasePos, string timeBaseRange, string amplitude)
        {
            // config input trigger using the external input
            m_mbSession.Write("TRIG:A:EDGE:SOURCE EXT");  // input signal is trigger
            m_mbSession.Write("TRIG:A:EDGE:SLOPE FALL");  // trigger on falling edge
            m_mbSession.Write("TRIG:A:LEVEL 1");       // trigger at 1V
            m_mbSession.Write("TRIG:A:MODE NORM");     // trigger mode on normal
            m_mbSession.Write("HORI:DEL:TIME " + timeBasePos);  // horizontal delay - position of the starting point
            m_mbSession.Write("SELECT:CH1 OFF");     // hide channel 1
            m_mbSession.Write("SELECT:CH2 ON");    // show channel 2
            // The amplitude string is sent as given, apart from swapping commas for points. No
            // range checks are done.
            m_mbSession.Write("CH2:SCA " + amplitude.Replace(',', '.'));
            m_mbSession.Write("HORI:SCA " + timeBaseRange);     // horizontal scale - time range for a full screen display
            WaitUntilIsReady();
            Thread.Sleep(m_timeout);
        }

        /// <summary>
        /// Make a single shoot measurement.
        /// </summary>
        public override void Single()
        {
            // Stops after one triggered sequence. DefaultConfig sets RUNSTOP again for continuous
            // running.
            m_mbSession.Write("ACQ:STOPA SEQ");    // acquisition mode on single mode
            m_mbSession.Write("ACQ:STATE RUN"); // perform a single shot acquisition
        }

        /// <summary>
        /// Make a specific channel visible.
        /// </summary>
        /// <param name="channel">Number of the channel.</param>
        public override void ShowChannel(int channel)
        {
            m_mbSession.Write("SELECT:CH" + channel + " ON");  // show channel
        }

        /// <summary>
        /// Hide a specific channel.
        /// </summary>
        /// <param name="channel">Number of the channel.</param>
        public override void HideChannel(int channel)
        {
            m_mbSession.Write("SELECT:CH" + channel + " OFF");     // hide channel (do not delete)
        }

        /// <summary>
        /// Modify the horizontal time range.
        /// </summary>
        /// <param name="timeBaseRange">Horizontal scale to apply.</param>
        public override void TimeRange(string timeBaseRange)
        {
            m_mbSession.Write("HORI:SCA " + timeBaseRange);     // horizontal scale - time range for a full screen display
        }

        /// <summary>
        /// Adjust the oscillo amplitude with channel amplitude of the oscillo
        /// </summary>
        /// <param name="channel">The channel to adjust</param>
        public override void AdjustAmplitude(int channel)
        {
            m_mbSession.Write("MEASU:IMM:SOU CH" + channel);
            m_mbSession.Write("MEASU:IMM:TYP RMS");
            m_mbSession.Write("MEASU:IMM:VAL?");
            double amplitude = ReadDouble();
            // Same rule as elsewhere: the scale is half the measured RMS value.
            m_mbSession.Write("CH" + channel + ":SCA " + (amplitude / 2.0).ToString().Replace(",", "."));
            // Puts the source back to CH2, even when channel is 2.
            m_mbSession.Write("MEASU:IMM:SOU CH2");
        }

        /// <summary>
        /// Read a double value from the measuring stream.
        /// </summary>
        /// <returns>The readed value.</returns>
        public override double ReadDouble()
        {
            System.Globalization.NumberStyles NumberStyle = System.Globalization.NumberStyles.AllowLeadingWhite |
                                                            System.Globalization.NumberStyles.AllowTrailingWhite |
                                                            System.Globalization.NumberStyles.AllowLeadingSign |
                                                            System.Globalization.NumberStyles.AllowTrailingSign |
                                                            System.Globalization.NumberStyles.AllowDecimalPoint |
                                                            System.Globalization.NumberStyles.AllowThousands |
                                                            System.Globalization.NumberStyles.AllowExponent;
            // The string is normalized to a comma decimal with no spaces or newline, and parsed
            // with fr-FR in the same way as the curve.
            string sValue = m_mbSession.ReadString().Replace("\n", "").Replace(".", ",").Replace(" ", "");
            return double.Parse(sValue, NumberStyle, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        }

        /// <summary>
        /// Returns the RMS voltage on CH2 and rescales CH2 to RMS/2. Any error leads to one retry
        /// after a session reset. A second failure resets the session again and throws.
        /// </summary>
        public override double GetRMS()
        {
            double value;
            try
            {
                m_mbSession.Write("MEASU:IMM:SOU CH2");
                WaitUntilIsReady();
                m_mbSession.Write("MEASU:IMM:TYP RMS");
                WaitUntilIsReady();
                m_mbSession.Write("MEASU:IMM:VAL?");
                // Three reads are taken and only the last one is kept, because earlier replies can
                // repeat the previous value.
                value = ReadDouble();
                // Read again because it sometimes sends the last value.
                m_mbSession.Write("MEASU:IMM:VAL?");
                value = ReadDouble();
                // Read again because it sometimes sends the last value.
                m_mbSession.Write("MEASU:IMM:VAL?");
                value = ReadDouble();
                // Above 50 V is treated as suspect. The reading is confirmed once before the scale
                // is changed.
                if (value > 50.0)
                {
                    m_mbSession.Write("MEASU:IMM:VAL?");
                    value = ReadDouble();

                    if (value > 50.0)
                    {
                        // Sets the scale to 5 V/div and measures once more; the scale follows that
                        // reading unless it is above 50 V too.
                        m_mbSession.Write("CH2:SCA 5");
                        WaitUntilIsReady();
                        m_mbSession.Write("MEASU:IMM:VAL?");
                        value = ReadDouble();
                        if (value <= 50.0)
                        {
                            m_mbSession.Write("CH2:SCA " + (value / 2.0).ToString().Replace(",", "."));
                        }
                        WaitUntilIsReady();
                        return value;
                    }
                }
                // Normal path: the CH2 scale follows the reading. A reading of 0 would request 0
                // V/div.
                m_mbSession.Write("CH2:SCA " + (value / 2.0).ToString().Replace(",", "."));
                return value;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.StackTrace);

                // Erreur inconnue, on essaye une deuxième fois
                try
                {
                    // The session is reset before the single retry. The retry repeats the main
                    // path step by step.
                    CNiVisaApp.ResetSession();
                    m_mbSession.Write("MEASU:IMM:SOU CH2");
                    WaitUntilIsReady();
                    m_mbSession.Write("MEASU:IMM:TYP RMS");
                    WaitUntilIsReady();
                    m_mbSession.Write("MEASU:IMM:VAL?");
                    value = ReadDouble();
                    // Read again because it sometimes sends the last value.
                    m_mbSession.Write("MEASU:IMM:VAL?");
                    value = ReadDouble();
                    // Read again because it sometimes sends the last value.
                    m_mbSession.Write("MEASU:IMM:VAL?");
                    value = ReadDouble();
                    if (value > 50.0)
                    {
                        m_mbSession.Write("MEASU:IMM:VAL?");
                        value = ReadDouble();

                        if (value > 50.0)
                        {
                            m_mbSession.Write("CH2:SCA 5");
                            WaitUntilIsReady();
                            m_mbSession.Write("MEASU:IMM:VAL?");
                            value = ReadDouble();
                            if (value <= 50.0)
                            {
                                m_mbSession.Write("CH2:SCA " + (value / 2.0).ToString().Replace(",", "."));
                            }
                            WaitUntilIsReady();
                            return value;
                        }
                    }
                    m_mbSession.Write("CH2:SCA " + (value / 2.0).ToString().Replace(",", "."));
                    return value;
                }
                catch (Exception ex_)
                {
                    if (ex_.InnerException != null)
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + ex_.InnerException.ToString() + "\r\n" + ex_.StackTrace);
                    else
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + ex_.StackTrace);

                    CNiVisaApp.ResetSession();
                    // The cause is only logged. The thrown exception does not carry it.
                    throw new Exception("Error with RMS measurement.");
                }
            }
        }

        /// <summary>
        /// Measure the maximum voltage of a channel.
        /// </summary>
        /// <param name="channel">Number of the channel.</param>
        /// <returns>The measured maximum voltage.</returns>
        public override double GetVMAX(int channel)
        {
            m_mbSession.Write("MEASU:IMM:SOU CH" + channel);
            m_mbSession.Write("MEASU:IMM:TYP MAX");
            m_mbSession.Write("MEASU:IMM:VAL?");
            double value = ReadDouble();
            // Only CH1 changes the resting source, so only CH1 needs it restored.
            if (channel == 1)
            {
                // Reset to default
                m_mbSession.Write("MEASU:IMM:SOU CH2");
            }
            return value;
        }

        public override void WaitUntilIsReady()
        {
            // *WAI makes the instrument finish pending commands before it runs the ones that
            // follow. The false flag is passed on to SendCommand.
            SendCommand("*WAI", false);
        }
        #endregion
    }
}
