/*
 * Checks, for each driver identity, that GetRMS returns channel 2's RMS and leaves its scale at
 * half that value, remeasuring at 5 V/div when 0.1 V/div over-ranges, and that GetVMAX reads
 * channel 1's maximum. The setup tests read back, through SendCommand queries, what each driver
 * sets in configureTriggerCH1 and configureTriggerCH2 with and without a scale string, and in
 * Single, ShowChannel, HideChannel, TimeRange, ConfigureMeasurementSource, AdjustAmplitude and
 * WaitUntilIsReady. Scale strings use a comma, matching the fr-FR culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class MeasurementTests : ScopeTest
    {
        readonly List<Double[]> m_samples = Wave(1000);

        /// <summary>
        /// RMS of one channel column; channel 2 is 2·cos over 20 whole periods, so Rms(2) is √2 ≈
        /// 1.4142, and channel 1 gives √(0.3² + 1.5²/2) ≈ 1.1023.
        /// </summary>
        Double Rms(Int32 channel) { return Rms(m_samples.Select(sample => sample[channel])); }

        [Theory]
        [InlineData(AGILENT_7054, ":CHANnel2:SCAle", ":MEAS:SOURCE?", "CHAN2")]
        [InlineData(AGILENT_6032, ":CHANnel2:SCAle", ":MEAS:SOURCE?", "CHAN2")]
        [InlineData(TEKTRONIX, "CH2:SCA", "MEASU:IMM:SOU?", "CH2")]
        [InlineData(LECROY, "C2:VDIV", null, null)]
        [InlineData(LECROY, "C2:VDIV", null, null, "en-US")]
        public void GetRMSRescalesChannel2AndGetVMAXReadsChannel1(String identity, String scale, String source, String restedSource, String culture = "fr-FR")
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            CNiVisaApp.Connect(StartScope(identity, m_samples), 500, 0);
            Assert.Equal(Rms(2), CNiVisaApp.GetRMS(), 4);
            // Channel 2 is then at 1.4142 / 2 ≈ 0.7071 V/div; values match to four decimal places.
            Assert.Equal(Rms(2) / 2, Number(scale + "?"), 4);

            // Over-range at 0.1 V/div: measured again at 5 V/div.
            CNiVisaApp.SendCommand(scale + " 0.1", false);
            // Count taken before the over-range read, so exactly one more 5 V/div command is
            // expected.
            Int32 fiveVoltsPerDiv = Received(scale + " 5");
            Assert.Equal(Rms(2), CNiVisaApp.GetRMS(), 4);
            Assert.Equal(fiveVoltsPerDiv + 1, Received(scale + " 5"));
            Assert.Equal(Rms(2) / 2, Number(scale + "?"), 4);

            // Channel 1 peaks at 0.3 + 1.5 = 1.8 V at sample 25.
            Assert.Equal(m_samples.Max(sample => sample[1]), CNiVisaApp.GetVMAX(1), 4);
            // LECROY rows pass no source query, so the restored measurement source is checked only
            // for the others.
            if (source != null) Assert.Equal(restedSource, Setting(source));
            CNiVisaApp.Close();
        }

        [Theory]
        [InlineData(AGILENT_7054, ":CHANnel2:SCAle")]
        [InlineData(AGILENT_6032, ":CHANnel2:SCAle")]
        [InlineData(TEKTRONIX, "CH2:SCA")]
        [InlineData(LECROY, "C2:VDIV")]
        public void GetRMSStillOverRangeAtFiveVoltsPerDivIsReturned(String identity, String scale)
        {
            // Channel 2 passes ±4 divisions at 0.1 V/div and still at 5 V/div.
            CNiVisaApp.Connect(StartScope(identity, Samples(1000, i => 0, i => 30 * Math.Sin(i * Math.PI / 50))), 500, 0);
            // The 30 V sine exceeds four divisions both at 0.1 V/div (0.4 V) and at 5 V/div (20
            // V).
            CNiVisaApp.SendCommand(scale + " 0.1", false);
            Int32 fiveVoltsPerDiv = Received(scale + " 5");
            // The value read at 5 V/div is returned; the test requires only that it exceed 50.
            Assert.True(CNiVisaApp.GetRMS() > 50);
            Assert.Equal(fiveVoltsPerDiv + 1, Received(scale + " 5"));
            CNiVisaApp.Close();
        }

        [Fact]
        public void AgilentSetup()
        {
            CNiVisaApp.Connect(StartScope(AGILENT_7054, m_samples), 500, 0);
            // Without a scale string, CH1 is scaled to its RMS / 2 and the sweep set to normal;
            // the two strings are stored unchanged as position and range.
            CNiVisaApp.configureTriggerCH1("1e-6", "2e-5");
            Assert.Equal("1e-6", Setting(":TIMebase:POSition?"));
            Assert.Equal("2e-5", Setting(":TIMebase:RANGe?"));
            Assert.Equal(Rms(1) / 2, Number(":CHAN1:SCAle?"), 4);
            Assert.Equal("NORMAL", Setting(":TRIG:SWEEP?"));
            // "0,5" is read back as 0.5 V/div.
            CNiVisaApp.configureTriggerCH1("2e-6", "5e-5", "0,5");
            Assert.Equal(0.5, Number(":CHAN1:SCAle?"));
            Assert.Equal("1", Setting(":CHAN1:DISPLAY?"));
            CNiVisaApp.configureTriggerCH2("3e-6", "1e-4", "0,25");
            Assert.Equal(0.25, Number(":CHANnel2:SCAle?"));
            Assert.Equal("1e-4", Setting(":TIMebase:RANGe?"));
            Assert.Equal("EXT", Setting(":TRIG:SOURCE?"));
            CNiVisaApp.Single();
            // Counts every :SINGLE sent so far by the three configure calls and Single together.
            Assert.Equal(4, Received(":SINGLE"));

            CNiVisaApp.ShowChannel(3);
            Assert.Equal("1", Setting(":CHANnel3:DISPLAY?"));
            CNiVisaApp.HideChannel(3);
            Assert.Equal("0", Setting(":CHANnel3:DISPLAY?"));
            CNiVisaApp.TimeRange("2e-3");
            Assert.Equal("2e-3", Setting(":TIMebase:RANGe?"));
            CNiVisaApp.ConfigureMeasurementSource(3);
            Assert.Equal("CHAN3", Setting(":MEAS:SOURCE?"));
            // AdjustAmplitude rescales CH1 and sets the measurement source back to CHAN2.
            CNiVisaApp.AdjustAmplitude(1);
            Assert.Equal(Rms(1) / 2, Number(":CHAN1:SCAle?"), 4);
            Assert.Equal("CHAN2", Setting(":MEAS:SOURCE?"));
            CNiVisaApp.Close();
        }

        [Fact]
        public void TektronixSetup()
        {
            CNiVisaApp.Connect(StartScope(TEKTRONIX, m_samples), 500, 0);
            CNiVisaApp.configureTriggerCH1("1e-6", "2e-5");
            Assert.Equal("1e-6", Setting("HORI:DEL:TIME?"));
            Assert.Equal("2e-5", Setting("HORI:SCA?"));
            Assert.Equal(Rms(1) / 2, Number("CH1:SCA?"), 4);
            Assert.Equal("NORM", Setting("TRIG:A:MODE?"));
            CNiVisaApp.configureTriggerCH1("2e-6", "5e-5", "0,5");
            Assert.Equal(0.5, Number("CH1:SCA?"));
            CNiVisaApp.configureTriggerCH2("3e-6", "1e-4", "0,25");
            Assert.Equal(0.25, Number("CH2:SCA?"));
            Assert.Equal("ON", Setting("SELECT:CH2?"));
            // Single here sets the stop-after mode to sequence.
            CNiVisaApp.Single();
            Assert.Equal("SEQ", Setting("ACQ:STOPA?"));

            CNiVisaApp.ShowChannel(3);
            Assert.Equal("ON", Setting("SELECT:CH3?"));
            CNiVisaApp.HideChannel(3);
            Assert.Equal("OFF", Setting("SELECT:CH3?"));
            CNiVisaApp.TimeRange("2e-3");
            Assert.Equal("2e-3", Setting("HORI:SCA?"));
            CNiVisaApp.ConfigureMeasurementSource(3);
            Assert.Equal("CH3", Setting("MEASU:IMM:SOU?"));
            CNiVisaApp.AdjustAmplitude(1);
            Assert.Equal(Rms(1) / 2, Number("CH1:SCA?"), 4);
            Assert.Equal("CH2", Setting("MEASU:IMM:SOU?"));

            // WaitUntilIsReady must send exactly one *WAI.
            Int32 waits = Received("*WAI");
            CNiVisaApp.WaitUntilIsReady();
            Assert.Equal(waits + 1, Received("*WAI"));
            CNiVisaApp.Close();
        }

        [Fact]
        public void LecroySetup()
        {
            CNiVisaApp.Connect(StartScope(LECROY, m_samples), 500, 0);
            CNiVisaApp.configureTriggerCH1("1e-6", "2e-5");
            Assert.Equal("1e-6", Setting("TRDL?"));
            Assert.Equal(Rms(1) / 2, Number("C1:VDIV?"), 4);
            // Without a scale string the trigger mode is AUTO; with one it becomes SINGLE, as the
            // next call shows.
            Assert.Equal("AUTO", Setting("TRMD?"));
            // The third comma field of the TRSE? reply names the trigger source.
            Assert.Equal("C2", Setting("TRSE?").Split(',')[2]);
            CNiVisaApp.configureTriggerCH1("2e-6", "5e-5", "0,5");
            Assert.Equal(0.5, Number("C1:VDIV?"));
            Assert.Equal("SINGLE", Setting("TRMD?"));
            CNiVisaApp.configureTriggerCH2("3e-6", "1e-4", "0,25");
            Assert.Equal(0.25, Number("C2:VDIV?"));
            Assert.Equal("1e-4", Setting("TDIV?"));
            Assert.Equal("ON", Setting("C2:TRA?"));
            // Sets AUTO back so that Single's switch to SINGLE is observable.
            CNiVisaApp.SendCommand("TRMD AUTO", false);
            CNiVisaApp.Single();
            Assert.Equal("SINGLE", Setting("TRMD?"));

            CNiVisaApp.ShowChannel(3);
            Assert.Equal("ON", Setting("C3:TRA?"));
            CNiVisaApp.HideChannel(3);
            Assert.Equal("OFF", Setting("C3:TRA?"));
            CNiVisaApp.TimeRange("2e-3");
            // TDIV is read only after WaitUntilIsReady returns.
            CNiVisaApp.WaitUntilIsReady();
            Assert.Equal("2e-3", Setting("TDIV?"));

            CNiVisaApp.AdjustAmplitude(1);
            Assert.Equal(Rms(1) / 2, Number("C1:VDIV?"), 4);
            // UNDEF at 0.1 V/div leaves the scale alone.
            CNiVisaApp.SendCommand("C1:VDIV 0.1", false);
            CNiVisaApp.AdjustAmplitude(1);
            Assert.Equal(0.1, Number("C1:VDIV?"));
            CNiVisaApp.Close();
        }
    }
}
