/*
 * Checks that CVisaInstrumentApp.DoTest, with VISA_HOST pointing at a LECROY ScopeServer, writes
 * channel 2 one value per line to C:\ReadData and returns "". With nothing listening it returns a
 * VISA error message. Also checks the Convert and Add helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class QuickReadTests : ScopeTest
    {
        [Fact]
        public void DoTestWritesChannel2OfTheLecroy()
        {
            List<Double[]> samples = Wave(1000);
            String resource = StartScope(LECROY, samples);
            // VISA_HOST points the fixed address of DoTest at the stand-in.
            Environment.SetEnvironmentVariable("VISA_HOST", "127.0.0.1:" + resource.Split(new[] { "::" }, StringSplitOptions.None)[2]);
            try
            {
                Assert.Equal("", CVisaInstrumentApp.DoTest());
                String[] lines = File.ReadAllLines("C:\\ReadData");
                File.Delete("C:\\ReadData");
                Assert.Equal(samples.Count, lines.Length);
                // Channel 2 is at 1 V/div: one digitizer step is 1/8192 V.
                for (Int32 i = 0; i < lines.Length; i++)
                    Assert.InRange(Double.Parse(lines[i]) - samples[i][2], -1.0 / 8192, 1.0 / 8192);

                // A free port has no listener, so DoTest fails.
                Environment.SetEnvironmentVariable("VISA_HOST", "127.0.0.1:" + FreePort());
                Assert.StartsWith("*** VISA Error Message : ", CVisaInstrumentApp.DoTest());
            }
            finally
            {
                // Cleared even on failure so later tests see no VISA_HOST.
                Environment.SetEnvironmentVariable("VISA_HOST", null);
            }
        }

        [Fact]
        public void NativeHelpers()
        {
            Assert.Equal(2.5f, CVisaInstrumentApp.Convert("2.5"));
            Assert.Equal(3.75f, CVisaInstrumentApp.Add(1.5f, 2.25f));
        }
    }
}
