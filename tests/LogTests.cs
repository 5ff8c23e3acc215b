/*
 * Checks that, with logging on, CLogApplication.Write and a CNiVisaApp call each add one Base64
 * line to DorbeMex.log, encoded in whole 8-byte blocks and hiding the plain text, and that nothing
 * is added once logging is off.
 */
using System;
using System.Linq;
using Xunit;

namespace DorbeMex.Tests
{
    [Collection("CNiVisaApp")]
    public class LogTests : ScopeTest
    {
        [Fact]
        public void EnabledLogAddsOneEncryptedLinePerEntry()
        {
            Int32 before = LogLines().Length;

            CNiVisaApp.EnableLog(true);
            CLogApplication.Write("first entry");
            // GetTimeOut may throw here; only the logged call matters.
            try { CNiVisaApp.GetTimeOut(); } catch (NullReferenceException) { }
            CNiVisaApp.EnableLog(false);
            CLogApplication.Write("not logged");
            try { CNiVisaApp.GetTimeOut(); } catch (NullReferenceException) { }

            String[] added = LogLines().Skip(before).ToArray();
            Assert.Equal(2, added.Length);
            foreach (String line in added)
            {
                Assert.Equal(0, Convert.FromBase64String(line).Length % 8);
                Assert.DoesNotContain("entry", line);
                Assert.DoesNotContain("GetTimeOut", line);
            }
            Assert.Equal("", CLogApplication.Encrypt(""));
        }
    }
}
