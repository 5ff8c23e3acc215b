/*
 * Implements the COscillo commands for a second oscilloscope model, sending text commands through
 * the inherited session and parsing numeric replies with ReadDouble. DefaultConfig shows channel 2
 * and triggers on it. The configureTrigger methods arm one capture on the external input and sleep
 * m_timeout ms, and acquireDataOscillo reads a trace back as {time, value} pairs. The channel that
 * measurement queries read is instrument state set by :MEAS:SOURCE. GetRMS queries that channel
 * but always writes channel 2's scale, so DefaultConfig, AdjustAmplitude and GetVMAX(1) leave
 * channel 2 selected.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DorbeMex
{
    class COscillo_Agilent_MSO7054 : COscillo
    {
        public override List<double[]> acquireDataOscillo(int channel)
        {
            List<double[]> acquiredData = new List<double[]>();

            m_mbSession.Write(":WAV:FORMAT ASC");
            m_mbSession.Write(":WAVeform:SOURce CHAN" + channel);
            m_mbSession.Write(":WAV:POINts:MODE MAX");
            // Requests 10000 points in maximum mode. The loop below waits for the count reported
            // by :WAV:POINts?, not for 10000.
            m_mbSession.Write(":WAV:POINts 10000");

            m_mbSession.Write(":WAV:POINts?");
            double numPts = ReadDouble();
            
            m_mbSession.Write(":WAV:DATA?");

            string fullData = "";
            // Keeps reading until the text splits into at least numPts fields. A number cut across
            // two chunks is rejoined because each check splits the whole text again.
            while (fullData.Split(',').Length < numPts)
            {
                fullData += m_mbSession.ReadString();
            }
            string[] allPoints = fullData.Split(',');
            // Removes the first ten characters of the first field so it parses like the others.
            allPoints[0] = allPoints[0].Substring(10);

            m_mbSession.Write(":WAVeform:XINCrement?");
            double interval = ReadDouble();
            
            int counter = 0;
            foreach (string point in allPoints)
            {
                Double[] currentPoint = new Double[2];
                // Time comes from the sample index times the interval. For example, counter 4 with
                // an interval of 2e-9 gives 8e-9, and the first sample is at 0.
                currentPoint[0] = (counter * interval);
                // Dots are turned into commas, and the parse uses fr-FR's comma decimal whatever
                // the current culture is.
                currentPoint[1] = ( Double.Parse(point.Replace(" ", "").Replace(".", ","), System.Globalization.NumberStyles.Number | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) );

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
            // Channel 2 becomes the measurement source before autoscale, and the 100 ms pause
            // follows before the fixed offsets, display and 1e-6 time range are applied.
            m_mbSession.Write(":MEAS:SOURCE CHAN2");
            m_mbSession.Write(":AUToscale");

            Thread.Sleep(100);

            m_mbSession.Write(":CHANnel1:OFFSet 0");
            m_mbSession.Write(":CHANnel2:OFFSet 0");
            m_mbSession.Write(":CHANnel1:DISPLAY 0");
            m_mbSession.Write(":CHANnel2:DISPLAY 1");
            m_mbSession.Write(":TIMebase:RANGe 1e-6");
            m_mbSession.Write(":TRIG:SOURCE CHAN2");
            m_mbSession.Write(":TRIG:LEVEL 0");
            // The method returns right after :RUN, with no pause.
            m_mbSession.Write(":RUN"); 
        }

        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange)
        {
            m_mbSession.Write(":TIMebase:POSition " + timeBasePos);
            m_mbSession.Write(":CHANnel2:DISPLAY 0");
            m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange);

            // The measurement source is left on channel 1 after this method returns.
            m_mbSession.Write(":MEAS:SOURCE CHAN1");
            m_mbSession.Write(":MEASure:VRMS?");
            double val = ReadDouble();

            // Half the channel 1 RMS becomes its scale. For example, 2,4 gives 1,2, which is sent
            // as 1.2.
            m_mbSession.Write(":CHAN1:SCAle " + (val / 2).ToString().Replace(",", "."));
            // Falling edge on the external input at level 1 with normal sweep, then one capture.
            // The m_timeout sleep gives that capture time before it is read.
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
            // Uses the caller's amplitude as the scale, with commas turned into dots. Nothing is
            // measured, so the measurement source is left unchanged.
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
        public override void ShowChannel(int channel) {  m_mbSession.Write(":CHANnel" + channel + ":DISPLAY 1"); }
        public override void HideChannel(int channel) { m_mbSession.Write(":CHANnel" + channel + ":DISPLAY 0"); }
        public override void TimeRange(string timeBaseRange) { m_mbSession.Write(":TIMebase:RANGe " + timeBaseRange); }

        /// <summary>
        /// Sets the given channel's scale to half its RMS, then selects channel 2 as the
        /// measurement source again whatever channel was given.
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
            // Strips line breaks and spaces and turns dots into commas before the fr-FR parse. For
            // example, "2.5E+00\n" becomes 2,5E+00 and parses to 2.5.
            string ReceivedValue = (m_mbSession.ReadString()).Replace("\n", "").Replace(".", ",").Replace(" ", "");
            return Double.Parse(ReceivedValue, Style, System.Globalization.CultureInfo.GetCultureInfo("fr-FR"));
        }
        /// <summary>
        /// Always rescales channel 2 to RMS/2. A reading above 50 is read again. If it is still
        /// above 50, the scale is set to 5 and channel 2 is measured once more at that scale.
        /// </summary>
        public override Double GetRMS()
        {
            try
            {
                m_mbSession.Write(":MEASure:VRMS?");
                double val = ReadDouble();

                // For example, a first reading of 20 sets the scale to 10 and returns 20. Readings
                // of 90 and 70 force a scale of 5; a third reading of 8 then sets the scale to 4
                // and returns 8.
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
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                else
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.StackTrace);

                // After a failure it is logged, the session is reset and the same steps run once
                // more. A second failure resets again and throws a plain Exception without the
                // inner one.
                try
                {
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
