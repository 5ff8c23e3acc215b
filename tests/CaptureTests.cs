/*
 * Checks that the three capture calls of CNiVisaApp read channel 1 from a ScopeServer and write
 * one invariant-culture "time,value" line per sample. Each driver identity is covered under fr-FR,
 * and all but LECROY also under en-US. The default and true forms of acquireDataAndWrite and
 * acquireDataAndWrite2 centre the values by subtracting 0.3, while false and acquireWriteNoReset
 * write them raw. An empty capture must create no file and reconnect once, and in the no-reset
 * form it must leave no stale reply behind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class CaptureTests : ScopeTest
    {
        /// <summary>
        /// Samples served and expected back, also checked against acquireWriteNoReset's result and
        /// the list from acquireDataAndWrite2.
        /// </summary>
        const Int32 COUNT = 2500;

        /// <summary>
        /// Checks one "time,value" line per sample, with '.' decimals, times at the x increment and
        /// values within one digitizer step of channel 1 less shift.
        /// </summary>
        static void AssertFile(String fileName, List<Double[]> samples, Double shift, Double step)
        {
            String[] lines = File.ReadAllLines(fileName);
            Assert.Equal(samples.Count, lines.Length);
            for (Int32 i = 0; i < lines.Length; i++)
            {
                String[] fields = lines[i].Split(',');
                // A comma decimal separator would split a value into extra fields, so this also
                // catches files written in the fr-FR format.
                Assert.Equal(2, fields.Length);
                Assert.InRange(Double.Parse(fields[0], CultureInfo.InvariantCulture) - i * X_INCREMENT, -1e-10, 1e-10);
                // With shift 0.3, a channel 1 sample of 1.8 V must be written as about 1.5, within
                // one step.
                Assert.InRange(Double.Parse(fields[1], CultureInfo.InvariantCulture) - (samples[i][1] - shift), -step, step);
            }
        }

        [Theory]
        [InlineData(AGILENT_7054, 1e-5)]
        [InlineData(AGILENT_6032, 1e-5)]
        [InlineData(TEKTRONIX, 1.0 / 25)]
        [InlineData(LECROY, 0.6 / 8192)]
        [InlineData(AGILENT_7054, 1e-5, "en-US")]
        [InlineData(AGILENT_6032, 1e-5, "en-US")]
        [InlineData(TEKTRONIX, 1.0 / 25, "en-US")]
        public void CaptureWritesTheWaveform(String identity, Double step, String culture = "fr-FR")
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            List<Double[]> samples = Wave(COUNT);
            // Channel 1 spans -1.2 V to 1.8 V: the centred forms shift it by (1.8 - 1.2) / 2.
            Double shift = 0.3;
            CNiVisaApp.Connect(StartScope(identity, samples), 300, 0);
            // GetTempFileName creates the file, and each capture must replace its contents, since
            // AssertFile expects exactly COUNT lines every time.
            String file = Path.GetTempFileName();

            CNiVisaApp.acquireDataAndWrite(1, file);
            AssertFile(file, samples, shift, step);
            CNiVisaApp.acquireDataAndWrite(1, file, false);
            AssertFile(file, samples, 0, step);
            CNiVisaApp.acquireDataAndWrite(1, file, true);
            AssertFile(file, samples, shift, step);

            List<Double[]> returned = CNiVisaApp.acquireDataAndWrite2(1, file);
            AssertFile(file, samples, shift, step);
            Assert.Equal(COUNT, returned.Count);
            // The returned values are raw channel 1, not shifted like the file.
            Assert.InRange(returned[25][1] - samples[25][1], -step, step);
            returned = CNiVisaApp.acquireDataAndWrite2(1, file, true);
            AssertFile(file, samples, shift, step);
            Assert.InRange(returned[25][1] - samples[25][1], -step, step);
            CNiVisaApp.acquireDataAndWrite2(1, file, false);
            AssertFile(file, samples, 0, step);

            Assert.Equal(COUNT, CNiVisaApp.acquireWriteNoReset(1, file));
            AssertFile(file, samples, 0, step);
            CNiVisaApp.Close();
        }

        [Fact]
        public void FailedCaptureWritesNothing()
        {
            // No samples: no file, and the session is reset.
            CNiVisaApp.Connect(StartScope(AGILENT_7054, Wave(0)), 300, 0);
            String file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            CNiVisaApp.acquireDataAndWrite(1, file);
            Assert.False(File.Exists(file));
            // Two *IDN? queries: the connect and the reconnect after the empty capture.
            Assert.Equal(2, Received("*IDN?"));

            // Without the reset, the pending reply is cleared.
            Assert.Equal(0, CNiVisaApp.acquireWriteNoReset(1, file));
            // The *OPC? reply comes back directly, so no earlier reply was left queued, and the
            // *IDN? count shows no reconnect.
            Assert.Equal("1", Setting("*OPC?"));
            Assert.Equal(2, Received("*IDN?"));
            CNiVisaApp.Close();
        }
    }
}
