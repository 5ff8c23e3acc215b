/*
 * Drives one oscilloscope model by writing text commands and queries through the session held by
 * COscillo; ReadDouble parses each numeric reply. DefaultConfig sets a known state in which
 * channel 2 is shown, used as the trigger and used as the measurement source. The trigger setups
 * arm a single capture on the external input and then sleep m_timeout ms, and acquireDataOscillo
 * reads the trace back as ASCII text. The measurement source is shared instrument state: GetRMS
 * measures whichever channel is current but always rescales channel 2. For that reason
 * AdjustAmplitude and GetVMAX(1) restore channel 2, while the two-argument configureTriggerCH1
 * leaves channel 1 selected.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorbeMex
{
    class COscillo_Agilent_MSO6032 : COscillo
    {
        /// <summary>
        /// Reads until the field count reaches the reported number of points, strips a
        /// ten-character header, and parses values with fr-FR's comma decimals, as the other model
        /// does.
        /// </summary>
        public override List<double[]> acquireDataOscillo(int channel)
        {
            List<double[]> acquiredData = new List<double[]>();

            m_mbSession.Write(":WAV:FORMAT ASC");
            m_mbSession.Write(":WAVeform:SOURce CHAN" + channel);
            m_mbSession.Write(":WAV:POINts:MODE MAX");
            // Requests 10000 points in maximum mode. The count this method relies on comes from
            // the :WAV:POINts? query that follows.
            m_mbSession.Write(":WAV:POINts 10000");

            m_mbSession.Write(":WAV:POINts?");
            double numPts = ReadDouble();

            m_mbSession.Write(":WAV:DATA?");

            string fullData = "";
            // Joins reply chunks until the comma-separated field count reaches numPts; for
            // example, numPts 1000 is met once the text holds 999 commas. A number cut across two
            // chunks is rejoined because the split runs on the whole text each time.
            while (fullData.Split(',').Length < numPts)
            {
                fullData += m_mbSession.ReadString();
            }
            string[] allPoints = fullData.Split(',');
            allPoints[0] = allPoints[0].Substring(10);

            m_mbSession.Write(":WAVeform:XINCrement?");
            // Seconds between samples, used to rebuild the time column.
            double interval = ReadDouble();

            int counter = 0;
            foreach (string point in allPoints)
            {
                Double[] currentPoint = new Double[2];
                // Time comes from the sample index and starts at 0. With an interval of 1e-9,
                // counter 3 gives 3e-9.
                currentPoint[0] = (counter * interval);
                // The last field may end with a line break. NumberStyles.Number allows trailing
                // white space, so that field still parses.
                currentPoint[1] = (Double.Parse(point.Replace(" ", "").Replace(".", ","), System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.GetCultureInfo("fr-FR")));

                acquiredData.Add(currentPoint);
                counter++;
            }
            return acquiredData;
        }

        public override void ConfigureMeasurementSource(int source) { m_mbSession.Write(":MEAS:SOURCE CHAN" + source); }

        public override void DefaultConfig()
        {
            m_mbSession.Write(":STOP");
            m_mbSession.Write(":TRIG:SWEEP AUTO");
            m_mbSession.Write(":MEAS:SOURCE CHAN2");
            // Autoscale runs with auto sweep and channel 2 as the measurement source. The pause
            // that follows comes before the settings below overwrite offsets, display and time
            // base.
            m_mbSession.Write(":AUToscale");

            Thread.Sleep(100);

            m_mbSession.Write(":CHANnel1:OFFSet 0");
            m_mbSession.Write(":CHANnel2:OFFSet 0");
            m_mbSession.Write(":CHANnel1:DISPLAY 0");
            m_mbSession.Write(":CHANnel2:DISPLAY 1");
            m_mbSession.Write(":TIMebase:RANGe 1e-6");
            // Triggering on channel 2 at level 0 with channel 1 hidden. The final pause follows
            // :RUN before the method returns.
            m_mbSession.Write(":TRIG:SOURCE CHAN2");
            m_mbSession.Write(":TRIG:LEVEL 0");
            m_mbSession.Write(":RUN");

            Thread.Sleep(100);
        }

        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange)
        {
            m_mbSession.Write(":TIMebase:POSition " + timeBasePos);
            m_mbSession.Write(":CHANnel2:DISPLAY 0");
            m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange);

            // The measurement source is still channel 1 when this method returns, so later channel
            // 2 measurements need it set back.
            m_mbSession.Write(":MEAS:SOURCE CHAN1");
            m_mbSession.Write(":MEASure:VRMS?");
            double val = ReadDouble();

            // Half the RMS becomes the vertical scale. For example, an RMS of 3,2 gives 1,6, which
            // is sent as 1.6.
            m_mbSession.Write(":CHAN1:SCAle " + (val / 2).ToString().Replace(",", "."));
            // Falling edge on the external input at level 1 with normal sweep, then one capture.
            // The m_timeout sleep gives that capture time before anything is read.
            m_mbSession.Write(":TRIG:SOURCE EXT");
            m_mbSession.Write(":TRIG:slope NEG");
            m_mbSession.Write(":TRIG:LEVEL 1");
            m_mbSession.Write(":TRIG:SWEEP NORMAL");
            m_mbSession.Write(":SINGLE");

            Thread.Sleep(m_timeout);
        }
        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange, string amplitude)
        {
            m_mbSession.Write(":TIMebase:POSition " + timeBasePos);
            m_mbSession.Write(":CHANnel2:DISPLAY 0");
            m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange);
            m_mbSession.Write(":CHAN1:DISPLAY 1");
            // The caller's amplitude is sent with commas turned into dots. No measurement is
            // taken, so the measurement source is left unchanged.
            m_mbSession.Write(":CHAN1:SCAle " + amplitude.Replace(',', '.'));

            m_mbSession.Write(":TRIG:SOURCE EXT");
            m_mbSession.Write(":TRIG:slope NEG");
            m_mbSession.Write(":TRIG:LEVEL 1");
            m_mbSession.Write(":TRIG:SWEEP NORMAL");
            m_mbSession.Write(":SINGLE");

            Thread.Sleep(m_timeout);
        }
        public override void configureTriggerCH2(string timeBasePos, string timeBaseRange, string amplitude)
        {
            m_mbSession.Write(":TRIG:SOURCE EXT");
            m_mbSession.Write(":TRIG:slope NEG");
            m_mbSession.Write(":TRIG:LEVEL 1");
            m_mbSession.Write(":TRIG:SWEEP NORMAL");

            m_mbSession.Write(":SINGLE"); // It is important to be here, since the scale sometimes isn't set correctly
            m_mbSession.Write(":TIMebase:POSition " + timeBasePos);

            m_mbSession.Write(":CHANnel1:DISPLAY 0");
            m_mbSession.Write(":CHANnel2:DISPLAY 1");
            m_mbSession.Write(":CHANnel2:SCAle " + amplitude.Replace(',', '.'));
            m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange);

            Thread.Sleep(m_timeout);
        }

        public override void Single() { m_mbSession.Write(":SINGLE"); }
        public override void ShowChannel(int channel) { m_mbSession.Write(":CHANnel" + channel + ":DISPLAY 1"); }
        public override void HideChannel(int channel) { m_mbSession.Write(":CHANnel" + channel + ":DISPLAY 0"); }
        public override void TimeRange(string timeBaseRange) { m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange); }

        /// <summary>
        /// Sets the given channel's scale to half its RMS, then returns the measurement source to
        /// channel 2 whatever channel was given.
        /// </summary>
        public override void AdjustAmplitude(int channel)
        {
            m_mbSession.Write(":MEAS:SOURCE CHAN" + channel);
            m_mbSession.Write(":MEASure:VRMS?");
            double val = ReadDouble();

            m_mbSession.Write(":CHAN" + channel + ":SCAle " + (val / 2).ToString().Replace(",", "."));
            m_mbSession.Write(":MEAS:SOURCE CHAN2");
        }

        public override Double ReadDouble()
        {
            System.Globalization.NumberStyles Style = System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent;
            // Strips line breaks and spaces and turns dots into commas, so the fr-FR parse reads
            // decimals the same under any current culture. For example, 1.5E-3 becomes 1,5E-3 and
            // parses to 0.0015.
            string ReceivedValue = (m_mbSession.ReadString()).Replace("\n", "").Replace(".", ",").Replace(" ", "");
            return Double.Parse(ReceivedValue, Style, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        }
        /// <summary>
        /// Rescales channel 2 to RMS/2. Readings above 50 twice in a row force a scale of 5 and
        /// one more reading at that scale; after a failure there is one retry after a reset, then a
        /// throw.
        /// </summary>
        public override Double GetRMS()
        {
            try
            {
                m_mbSession.Write(":MEASure:VRMS?");
                double val = ReadDouble();

                // For example, readings of 80 and then 60 set the scale to 5. A third reading of
                // 12 then sets the scale to 6 and 12 is returned. A first reading of 30 sets the
                // scale to 15 and returns 30.
                if (val > 50)
                {
                    m_mbSession.Write(":MEASure:VRMS?");
                    val = ReadDouble();

                    if (val > 50)
                    {
                        m_mbSession.Write(":CHANnel2:SCAle 5");
                        // Pauses after the forced scale change before reading again.
                        Thread.Sleep(100);
                        m_mbSession.Write(":MEASure:VRMS?");
                        val = ReadDouble();
                        m_mbSession.Write(":CHANnel2:SCAle " + (val / 2).ToString().Replace(",", "."));
                        Thread.Sleep(100);
                        return val;
                    }

                }
                m_mbSession.Write(":CHANnel2:SCAle " + (val / 2).ToString().Replace(",", "."));
                return val;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.StackTrace);

                try
                {
                    // The retry repeats the same steps on a reset session. A second failure resets
                    // again and throws a plain Exception without the inner one.
                    CNiVisaApp.ResetSession();

                    m_mbSession.Write(":MEASure:VRMS?");
                    double val = ReadDouble();

                    if (val > 50)
                    {
                        m_mbSession.Write(":MEASure:VRMS?");
                        val = ReadDouble();

                        if (val > 50)
                        {
                            m_mbSession.Write(":CHANnel2:SCAle 5");
                            Thread.Sleep(100);
                            m_mbSession.Write(":MEASure:VRMS?");
                            val = ReadDouble();
                            m_mbSession.Write(":CHANnel2:SCAle " + (val / 2).ToString().Replace(",", "."));
                            Thread.Sleep(100);
                            return val;
                        }

                    }
                    m_mbSession.Write(":CHANnel2:SCAle " + (val / 2).ToString().Replace(",", "."));
                    return val;
                }
                catch (Exception ex2)
                {
                    if (ex2.InnerException != null)
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + ex2.InnerException.ToString() + "\r\n" + ex2.StackTrace);
                    else
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + ex2.StackTrace);
                    CNiVisaApp.ResetSession();
                    throw new Exception("Error with RMS measurement.");
                }
            }
        }
        public override Double GetVMAX(int channel)
        {
            m_mbSession.Write(":MEAS:SOURCE CHAN" + channel);
            m_mbSession.Write(":MEASure:VMAX?");
            double result = ReadDouble();
            // Only channel 1 is switched back to channel 2. Any other channel stays selected as
            // the measurement source.
            if (channel == 1) m_mbSession.Write(":MEAS:SOURCE CHAN2");
            return result;
        }
    }
}
