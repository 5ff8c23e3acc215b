/*
 * Holds static oscilloscope test routines built on NI-VISA. DoTest opens a session to a fixed
 * TCP/IP resource, takes a gain from the C2 waveform descriptor, reads one data block and writes
 * each scaled 16-bit sample as a text line. It returns an empty string on success or an error
 * message. The private helpers send command sequences through the shared static oscp: reset and
 * identify, run and view changes, a digitize capture, and in Analyze a setup save-and-restore, a
 * screen image dump, two measurements and a waveform exported to CSV.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using NationalInstruments.VisaNS;
using System.Diagnostics;




namespace DorbeMex
{
    public class CVisaInstrumentApp
    {
        /// <summary>
        /// Shared by every private helper, so it must hold an open instrument before any of them
        /// runs.
        /// </summary>
        private static VisaInstrument oscp;
        /// <summary>
        /// Native functions called by P/Invoke from a DLL at an absolute path; with SetLastError,
        /// Marshal.GetLastWin32Error returns the native error after a call.
        /// </summary>
        [DllImport("C:\\MaDLL.dll", EntryPoint = "Convert", SetLastError = true)]
        public static extern float Convert(string str);

        [DllImport("C:\\MaDLL.dll", EntryPoint = "Add", SetLastError = true)]
        public static extern float Add(float d1, float d2);

        /// <summary>
        /// Builds the reversed string one character at a time; "abc" gives "cba", and an empty
        /// string gives an empty string.
        /// </summary>
        private static string Reverse(string s)
        {
            string temp = "";
            for (int i = s.Length - 1; i >= 0; i--)
            {
                temp += s[i];
            }
            return temp;
        }

        /// <summary>
        /// Returns String.Empty on success, otherwise the exception message with a prefix naming
        /// its kind. The catches run from ApplicationException and SystemException down to
        /// Exception, so each error gets the most specific of the three prefixes.
        /// </summary>
        public static String DoTest()
        {
            String retour = String.Empty;
            try
            {


                MessageBasedSession mbSession = (MessageBasedSession)(NationalInstruments.VisaNS.ResourceManager.GetLocalManager().Open("TCPIP0::192.168.106.145::INSTR"));
                mbSession.Write("CFMT DEF9,WORD,BIN;");
                mbSession.Write("C2:WF? DESC;");
                byte[] descriptor = mbSession.ReadByteArray();

                // Same marker search as in acquireDataOscillo: index ends just past "#9".
                int index = 0;
                for (int i = 0; i < descriptor.Length; i++)
                {
                    if (descriptor[i] == '#' && descriptor[i + 1] == '9')
                    {
                        index = i + 2;
                        break;
                    }
                    else index++;
                }

                byte[] dataoct = new byte[4];
                // index + 9 + 156 is the same offset, index + 165, that acquireDataOscillo uses
                // for gainV.
                dataoct[0] = descriptor[index + 9 + 156];
                dataoct[1] = descriptor[index + 9 + 157];
                dataoct[2] = descriptor[index + 9 + 158];
                dataoct[3] = descriptor[index + 9 + 159];
                float gainV = BitConverter.ToSingle(dataoct, 0);
                Console.WriteLine("vertical gain : " + gainV);
                mbSession.Write("C2:WF? DAT1;");
                // Only one read of at most 10000 bytes is made, so samples beyond it are not
                // written.
                byte[] data = mbSession.ReadByteArray(10000);
                StreamWriter write = new StreamWriter("C:\\ReadData");

                // Skips the 16-byte reply header and steps two bytes per sample; stopping before
                // Length-1 leaves an odd trailing byte unread.
                for (int i = 16; i < data.Length-1; i++)
                {
                    byte[] temp = { data[i], data[i + 1] };
                    write.WriteLine((BitConverter.ToInt16(temp, 0) * gainV).ToString());
                    i++;

                }


                write.Close();


                mbSession.Clear();
                mbSession.Dispose();
            }
            catch (ApplicationException ex)
            {
                if (ex.InnerException != null)
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                }
                else
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.StackTrace);
                }
                return "*** VISA Error Message : " + ex.Message;
            }
            catch (SystemException ex)
            {
                if (ex.InnerException != null)
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                }
                else
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.StackTrace);
                }
                return "*** System Error Message : " + ex.Message;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.InnerException.ToString() + "\r\n" + ex.StackTrace);
                }
                else
                {
                    CLogApplication.Write("EXCEPTION DoTest() : " + ex.StackTrace);
                }
                return "*** Unexpected Error : " + ex.Message;
            }



            return retour;
        }

        



        /// <summary>
        /// *RST and *CLS run before *IDN?, so the returned identity comes from a freshly reset,
        /// cleared device.
        /// </summary>
        private static String Initialize()
        {

            oscp.DoCommand("*RST");
            oscp.DoCommand("*CLS");

            StringBuilder returnString = oscp.DoQueryString("*IDN?");

            return returnString.ToString();

        }

        private static void Extra()
        {
            oscp.DoCommand(":RUN");
            oscp.DoCommand(":STOP");
            oscp.DoCommand(":BLANk CHANnel1");
            oscp.DoCommand(":VIEW CHANnel1");
            oscp.DoCommand(":TIMebase:MODE MAIN");
        }

        /// <summary>
        /// Sets the acquisition type and completion setting before digitizing channel 1, so the
        /// capture uses them.
        /// </summary>
        private static void Capture()
        {
            oscp.DoCommand(":ACQuire:TYPE NORMal");
            oscp.DoCommand(":ACQuire:COMPlete 100");
            oscp.DoCommand(":DIGitize CHANnel1");
        }

        /// <summary>
        /// The setup block is written to a file, read back and sent to the scope, so the restore
        /// uses exactly the saved bytes. Each output file is deleted first if present.
        /// </summary>
        private static void Analyze()
        {
            Console.WriteLine("Saving oscilloscope setup to c:\\scope\\config\\setup.dat");
            if (File.Exists(@"c:\scope\config\setup.dat"))
            {
                File.Delete(@"c:\scope\config\setup.dat");
            }
            byte[] dataBuffer;
            int numBytes = oscp.DoQueryIEEEBlock(":SYSTem:SETup?", out dataBuffer);
            Console.WriteLine("Read oscilloscope setup ({0} bytes).", numBytes);

            File.WriteAllBytes(@"c:\scope\config\setup.dat", dataBuffer);
            Console.WriteLine("Wrote setup string ({0} bytes) to file.", numBytes);

            byte[] setupString = File.ReadAllBytes(@"c:\scope\config\setup.dat");
            Console.WriteLine("Read setup string ({0} bytes) from file.", setupString.Length);

            int bytesWritten = oscp.DoCommandIEEEBlock(":SYSTem:SETup", setupString);
            Console.WriteLine("Restored setup string ({0} bytes).", bytesWritten);

            Console.WriteLine(@"Transferring screen image to c:\scope\data\screen.png");

            if (File.Exists(@"c:\scope\data\screen.png"))
            {
                File.Delete(@"c:\scope\data\screen.png");
            }

           

            // The screen transfer runs with a 15 s timeout, which drops back to 5 s afterwards.
            oscp.SetTimeoutSeconds(15);

            numBytes = oscp.DoQueryIEEEBlock(":DISPlay:DATA? PNG, SCReen, COLor", out dataBuffer);
            Console.WriteLine("Read screen image ({0} bytes).", numBytes);

            File.WriteAllBytes(@"c:\scope\data\screen.png", dataBuffer);
            Console.WriteLine("Wrote screen image ({0} bytes) to file.", numBytes);

            oscp.SetTimeoutSeconds(5);

            oscp.DoCommand(":MEASure:SOURce CHANnel1");
            double result = oscp.DoQueryValue(":MEASure:FREQuency?");
            Console.WriteLine("The frequency is: {0:F4} kHz", result / 1000.0);

            result = oscp.DoQueryValue(":MEASure:VPP?");
            Console.WriteLine("The peak to peak voltage is: {0:F2} V", result);

            oscp.DoCommand(":WAVeform:FORMat BYTE");
            oscp.DoCommand(":WAVeform:POINts 1000");

            Console.WriteLine("Reading preamble.");

            // The preamble must hold at least ten values, taken in fixed order from index 0 to 9.
            double[] preambleBlock = oscp.DoQueryValues(":WAVeform:PREamble?");

            Double waveFormat = preambleBlock[0];
            Console.WriteLine("Preamble FORMat: {0:e}", waveFormat);
            Double waveType = preambleBlock[1];
            Console.WriteLine("Preamble TYPE: {0:e}", waveType);
            Double wavePoints = preambleBlock[2];
            Console.WriteLine("Preamble POINts: {0:e}", wavePoints);
            Double waveCount = preambleBlock[3];
            Console.WriteLine("Preamble COUNt: {0:e}", waveCount);
            Double waveXinc = preambleBlock[4];
            Console.WriteLine("Preamble XINCrement: {0:e}", waveXinc);
            Double waveXorigin = preambleBlock[5];
            Console.WriteLine("Preamble XORigin: {0:e}", waveXorigin);
            Double waveXref = preambleBlock[6];
            Console.WriteLine("Preamble XREFerence: {0:e}", waveXref);
            Double waveYinc = preambleBlock[7];
            Console.WriteLine("Preamble YINCrement: {0:e}", waveYinc);
            Double waveYorigin = preambleBlock[8];
            Console.WriteLine("Preamble YORigin: {0:e}", waveYorigin);
            Double waveYref = preambleBlock[9];
            Console.WriteLine("Preamble YREFerence: {0:e}", waveYref);


            numBytes = oscp.DoQueryIEEEBlock(":WAVeform:DATA?", out dataBuffer);
            Console.WriteLine("Read waveform data ({0} bytes).", numBytes);

            // Example: with 1000 points and XINCrement 1e-6, seconds per division is 1e-4 and
            // delay is 5e-4 plus XORigin.
            double gainFactor = 32.0 * waveYinc;
            double offset = waveYorigin;
            double seconds_per_div = wavePoints * waveXinc / 10.0;
            double delay = ((wavePoints / 2.0) * waveXinc) + waveXorigin;
            Double voltageValue;
            double timeValue;

            Console.WriteLine("Scope Settings for Channel 1:");
            Console.WriteLine("Volts per Division = {0:f}", gainFactor);
            Console.WriteLine("Offset = {0:f}", offset);
            Console.WriteLine("Seconds per Division = {0:e}", seconds_per_div);
            Console.WriteLine("Delay = {0:e}", delay);

            // Prints every 50th point, indexes 0 to 950, twenty lines in all.
            for (int i = 0; i < 1000; i += 50)
            {
                timeValue = (i - waveXref) * waveXinc + waveXorigin;
                // A raw byte of 150 with YREFerence 128, YINCrement 0.01 and YORigin 0 gives 0.22
                // V.
                voltageValue = (dataBuffer[i] - waveYref) * waveYinc + waveYorigin;
                Console.WriteLine("Data point {0:d} = {1:f2} Volts at {2:f10} Seconds", i, voltageValue, timeValue);
            }

            if (File.Exists(@"c:\scope\data\waveform.csv"))
            {
                File.Delete(@"c:\scope\data\waveform.csv");
            }

            StreamWriter waveFile = File.CreateText(@"c:\scope\data\waveform.csv");
            // writes time and voltage data for each data point to file
            for (int i = 0; i < 1000; i++)
            {
                // Writes 1000 rows whatever numBytes is, so dataBuffer must hold at least 1000
                // bytes or indexing throws.
                timeValue = (i - waveXref) * waveXinc + waveXorigin;
                voltageValue = (dataBuffer[i] - waveYref) * waveYinc + waveYorigin;
                waveFile.WriteLine("{0:E}, {1:f6}", timeValue, voltageValue);
            }
            waveFile.Close();
        }
    }
}
