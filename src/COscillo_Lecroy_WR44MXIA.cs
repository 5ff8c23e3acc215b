/*
 * Drives one oscilloscope model over a message-based session by writing text commands and reading
 * replies, overriding COscillo's members. Configuration methods set trigger, time base and channel
 * display, and several pair a measurement query with ReadDouble to scale volts per division from
 * the reading. ReadDouble pulls the field after the first comma of a reply and parses it with a
 * comma decimal separator. acquireDataOscillo reads the waveform descriptor first, takes two scale
 * factors from it, then reads the sample block in chunks and turns each 16-bit word into a (time,
 * value) pair.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Diagnostics;



namespace DorbeMex
{
    class COscillo_Lecroy_WR44MXIA : COscillo
    {
        /// <summary>
        /// Returns one {x, y} pair per 16-bit sample, where x is gainH times the sample index and y
        /// is the raw value times gainV. The index p keeps counting across chunks. Example: with
        /// gainH 1e-9 and gainV 0.001, the sixth sample (p = 5) holding raw 200 becomes {5e-9,
        /// 0.2}. Errors are logged rather than thrown, and whatever was gathered is returned, so an
        /// empty list means nothing was read.
        /// </summary>
        public override List<double[]> acquireDataOscillo(int channel)
        {
            List<double[]> ret = new List<double[]>();
            
            // The format is set before the descriptor query, so both replies come back in it.
            m_mbSession.Write("CFMT DEF9,WORD,BIN;");
            m_mbSession.Write("MSIZ 10000;");
            m_mbSession.Write("MSIZ?;");
            // The MSIZ? reply is read and dropped so it is not still pending when the descriptor
            // is read.
            ReadDouble();
            m_mbSession.Write("C" + channel + ":WF? DESC;");
            byte[] descriptor = m_mbSession.ReadByteArray();

            // Points index just past the '#9' marker; for a marker at bytes 10 and 11, index
            // becomes 12. With no marker, the else branch leaves index equal to descriptor.Length.
            int index = 0;
            for (int j = 0; j < descriptor.Length; j++)
            {
                if (descriptor[j] == '#' && descriptor[j + 1] == '9')
                {
                    index = j + 2;
                    break;
                }
                else index++;
            }

            int p = 0;
            byte[] dataoct = new byte[4];


            // Four bytes at index+165 are reinterpreted as a float in the machine's byte order,
            // and gainH is read the same way at index+185. The descriptor must reach index+188 or
            // this throws.
            dataoct[0] = descriptor[index + 165];
            dataoct[1] = descriptor[index + 166];
            dataoct[2] = descriptor[index + 167];
            dataoct[3] = descriptor[index + 168];
            float gainV = BitConverter.ToSingle(dataoct, 0);

            dataoct[0] = descriptor[index + 185];
            dataoct[1] = descriptor[index + 186];
            dataoct[2] = descriptor[index + 187];
            dataoct[3] = descriptor[index + 188];
            float gainH = BitConverter.ToSingle(dataoct, 0);

            m_mbSession.Write("C" + channel + ":WF? DAT1;");
            // The reply starts with the 16-byte header "DAT1,#9" + 9 digits, which holds no
            // samples.
            int start = 16;
            // The loop has no exit test: it reads chunks until a read throws, and the catch ends
            // acquisition.
            try
            {
                while (true)
                {
                    byte[] data = m_mbSession.ReadByteArray();
                    for (int j = start; j < data.Length; j++)
                    {

                        // A chunk with an odd byte left over drops that byte. With start 16 and 21
                        // bytes, pairs 16–17 and 18–19 are used and byte 20 is skipped.
                        if (j + 1 != data.Length)
                        {
                            byte[] temp = { data[j], data[j + 1] };
                            double[] tab = { (double)gainH * p, BitConverter.ToInt16(temp, 0) * gainV };
                            ret.Add(tab);
                            p++;
                            j++;
                        }

                    }
                    // Only the first chunk carries the header; later chunks are read from byte 0.
                    start = 0;
                }
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CLogApplication.Write("EXCEPTION acquireDataOscillo(int) : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                }
                else
                {
                    CLogApplication.Write("EXCEPTION acquireDataOscillo(int) : " + ex.StackTrace);
                }
            }


            return ret;
        }

        /// <summary>
        /// Autoset is waited on before the C1 and C2 offsets are zeroed, and the method ends with
        /// only C2 shown.
        /// </summary>
        public override void DefaultConfig()
        {
            m_mbSession.Write("TRMD AUTO;");
            
            m_mbSession.Write("ASET;");
            WaitUntilIsReady();
            m_mbSession.Write("C1:OFST 0;");
            m_mbSession.Write("C2:OFST 0;");
            m_mbSession.Write("C1:TRA OFF;");
            WaitUntilIsReady();
            m_mbSession.Write("C2:TRA ON;");
            WaitUntilIsReady();
            
            m_mbSession.Write("CHDR OFF;");
        }




        /// <summary>
        /// Shows only C1 and sizes its volts/div from the RMS reading. A reading of 3.2 gives VDIV
        /// 1.6, while 50 or more, including UNDEF read as Double.MaxValue, leaves the scale
        /// unchanged. The single-shot C3 trigger is armed and waited on, then a 1e-6 time base and
        /// an auto trigger on C2 take over before the final m_timeout pause.
        /// </summary>
        public override void configureTriggerCH1(String timeBasePos, String timeBaseRange)
        {
            m_mbSession.Write("TRDL " + timeBasePos + ";");
            m_mbSession.Write("C1:TRA ON");
            m_mbSession.Write("C2:TRA OFF");
            m_mbSession.Write("TDIV " + timeBaseRange + ";");
            m_mbSession.Write("C1:PAVA? RMS;");
            double val = ReadDouble();

            if (val < 50)
            {
                // ToString uses the current culture, so a value printed as 1,6 under a French
                // culture is sent as 1.6.
                m_mbSession.Write("C1:VDIV " + (val/2).ToString().Replace(",",".") + ";");
            }
            m_mbSession.Write("MSIZ 10000;");
            m_mbSession.Write("TRSE EDGE,SR,C3");
            m_mbSession.Write("C3:VDIV 2;");
            m_mbSession.Write("C3:TRSL NEG ;");
            m_mbSession.Write("C3:TRLV 1 ;");
            m_mbSession.Write("TRMD SINGLE ;");
            WaitUntilIsReady();

            m_mbSession.Write( "TDIV 1e-6;");
            m_mbSession.Write( "TRSE EDGE,SR,C2");
            m_mbSession.Write("C2:TRLV 0 ;");
            m_mbSession.Write("TRMD AUTO;");
            WaitUntilIsReady();
            Thread.Sleep(m_timeout);
            


        }

       
        /// <summary>
        /// Follows the two-argument overload up to arming the C3 single trigger, but takes
        /// volts/div from amplitude instead of a measurement and adds no C2 auto trigger
        /// afterwards.
        /// </summary>
        public override void configureTriggerCH1(string timeBasePos, string timeBaseRange, String amplitude)
        {


            m_mbSession.Write("TRDL " + timeBasePos + ";");
            m_mbSession.Write("C1:TRA ON");
            m_mbSession.Write("C2:TRA OFF");
            m_mbSession.Write("TDIV " + timeBaseRange + ";");
            m_mbSession.Write("C1:VDIV " + amplitude.Replace(",", ".") + ";");
            m_mbSession.Write("MSIZ 10000;");
            m_mbSession.Write("TRSE EDGE,SR,C3");
            m_mbSession.Write("C3:VDIV 2;");
            m_mbSession.Write("C3:TRSL NEG ;");
            m_mbSession.Write("C3:TRLV 1 ;");
            m_mbSession.Write("TRMD SINGLE ;");
            WaitUntilIsReady();
            Thread.Sleep(m_timeout);
        }



        /// <summary>
        /// The C3 single-shot trigger is armed before the delay, channel display, scale and time
        /// base are set, and the wait comes only after all of these writes.
        /// </summary>
        public override void configureTriggerCH2(string timeBasePos, string timeBaseRange, String amplitude)
        {




            m_mbSession.Write("MSIZ 10000;");
            m_mbSession.Write("TRSE EDGE,SR,C3");
            m_mbSession.Write("C3:VDIV 2;");
            m_mbSession.Write("C3:TRSL NEG ;");
            m_mbSession.Write("C3:TRLV 1 ;");
            m_mbSession.Write("TRMD SINGLE ;");


            m_mbSession.Write("TRDL " + timeBasePos + ";");

            m_mbSession.Write("C1:TRA OFF");
            m_mbSession.Write("C2:TRA ON");
            m_mbSession.Write("C2:VDIV " + amplitude.Replace(',', '.') + ";");
            m_mbSession.Write("TDIV " + timeBaseRange + ";");
            WaitUntilIsReady();
            Thread.Sleep(m_timeout);
        }



        public override void Single()
        {
            m_mbSession.Write("TRMD SINGLE;");
        }


        public override void ShowChannel(int channel)
        {
             m_mbSession.Write("C" + channel + ":TRA ON;");
        }
        public override void HideChannel(int channel)
        {
            m_mbSession.Write("C" + channel + ":TRA OFF;");    
        }
        public override void TimeRange(string timeBaseRange)
        {
            m_mbSession.Write("TDIV " + timeBaseRange + ";");
        }


        /// <summary>
        /// Applies the same rule to any channel: half the RMS becomes volts/div only when the
        /// reading is under 50.
        /// </summary>
        public override void AdjustAmplitude(int channel)
        {
            m_mbSession.Write("C" + channel + ":PAVA? RMS;");
            double val = ReadDouble();

            if (val < 50)
            {
                m_mbSession.Write("C" + channel + ":VDIV " + (val / 2).ToString().Replace(",", ".") + ";");
            }
        }

        /// <summary>
        /// *OPC? is the IEEE 488.2 operation-complete query; callers place this between steps that
        /// should finish before the next ones.
        /// </summary>
        public override void WaitUntilIsReady()
        {  
            SendCommand("*OPC?", true);
        }

         /// <summary>
         /// Parses the text between the reply's first comma and the next comma. Example:
         /// "A,1.25E-3,B" gives "1.25E-3", then "1,25E-3", then 0.00125. With no comma, IndexOf
         /// returns -1 and the whole reply is parsed. A field containing UNDEF returns
         /// Double.MaxValue.
         /// </summary>
         public override double ReadDouble()
         {
            string read = "";
            
            NumberStyles style = NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
    					 NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands |
					     NumberStyles.AllowExponent | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
            string val = m_mbSession.ReadString();

			for (int i = val.IndexOf(',')+1; i < val.Length; i++)
            {
                if(val[i] == ',')
                {
                    break;
                }
				read += val[i];
            }
			// Dots become commas before parsing with fr-FR's comma decimal separator, whatever the
			// current culture is.
			read = read.Replace(".", ",");
			if (read.Contains("UNDEF")) {
				return Double.MaxValue;
			}
			return Double.Parse(read, style, CultureInfo.GetCultureInfo("fr-FR"));
        }

        /// <summary>
        /// Measures C2 RMS and sets C2 volts/div to half of it. A reading over 50 is queried once
        /// more. If it is still over 50, the scale goes to 5 and C2 is measured once more, and
        /// VDIV follows that reading unless it is over 50 too.
        /// </summary>
        public override double GetRMS()
        {


            double val;
            try
            {
                // An UNDEF reply reads as Double.MaxValue, so it takes the over-50 branches like
                // any large reading.
                m_mbSession.Write("C2:PAVA? RMS;");
                val = ReadDouble();
                if (val > 50)
                {
                    m_mbSession.Write("C2:PAVA? RMS;");
                    val = ReadDouble();
                    if (val > 50)
                    {

                        m_mbSession.Write("C2:VDIV 5");
                        WaitUntilIsReady();
                        m_mbSession.Write("C2:PAVA? RMS;");
                        val = ReadDouble();
                        if (val <= 50)
                        {
                            m_mbSession.Write("C2:VDIV " + (val/2).ToString().Replace(",", "."));
                        }
                        WaitUntilIsReady();
                        return val;
                    }
                }
                // Reached when the first or second reading is 50 or below; a reading of 12.4 sets
                // VDIV 6.2.
                m_mbSession.Write("C2:VDIV " + (val/2).ToString().Replace(",", "."));
                return val;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                }
                else
                {
                    CLogApplication.Write("EXCEPTION GetRMS() : " + ex.StackTrace);
                }
                try
                {
                    // After a failure the session is reset and the same sequence runs once more. A
                    // second failure resets again and throws a new Exception carrying only a
                    // message, so the original error survives only in the log.
                    CNiVisaApp.ResetSession();
                    m_mbSession.Write("C2:PAVA? RMS;");
                    val = ReadDouble();
                    if (val > 50)
                    {
                        m_mbSession.Write("C2:PAVA? RMS;");
                        val = ReadDouble();
                        if (val > 50)
                        {

                            m_mbSession.Write("C2:VDIV 5");
                            WaitUntilIsReady();
                            m_mbSession.Write("C2:PAVA? RMS;");
                            val = ReadDouble();
                            if (val <= 50)
                            {
                                m_mbSession.Write("C2:VDIV " + (val / 2).ToString().Replace(",", "."));
                            }
                            WaitUntilIsReady();
                            return val;
                        }
                    }
                    m_mbSession.Write("C2:VDIV " + (val / 2).ToString().Replace(",", "."));
                    return val;


                }
                catch (Exception exc)
                {
                    if (exc.InnerException != null)
                    {
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + exc.InnerException.ToString() + "\r\n" + exc.StackTrace);
                    }
                    else
                    {
                        CLogApplication.Write("EXCEPTION GetRMS() 2 : " + exc.StackTrace);
                    }

                    CNiVisaApp.ResetSession();

                    throw new Exception("Error with RMS measurement.");
                }



            }

        }

        /// <summary>
        /// An UNDEF reply comes back as Double.MaxValue through ReadDouble.
        /// </summary>
        public override double GetVMAX(int channel)
        {
            m_mbSession.Write("C" + channel + ":PAVA? MAX;");
            double val = ReadDouble();
            return val;
        }


    }
}
