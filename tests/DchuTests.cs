/*
 * Tests pairs of DCHU calls by writing through one and checking what its partner reads back, each
 * test on a new instance, and runs the built program under mono with the argument c2 to check its
 * standard error. The round trips expect 0 wherever nothing was written, so they rely on a new
 * DCHU starting with zeroed storage.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CC30Workaround.Tests
{
    public class DchuTests
    {
        [Fact]
        public void C2_UnlocksC2ThroughTheEcAfterItsWait()
        {
            // The c2 path runs as a separate mono process, as it would from the command line, and
            // its wait runs too; standard error is redirected so its message can be read.
            var start = new ProcessStartInfo("mono", typeof(Program).Assembly.Location + " c2")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            // MONO_EVENTLOG_TYPE gives the child a local event-log store of its own under the temp
            // directory, apart from the log the other tests read.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Path.GetTempPath(), "cc30util-tests-c2");

            using (Process cc30util = Process.Start(start))
            {
                // Standard error is read to the end before WaitForExit, so the child cannot block
                // on a full pipe while this side waits.
                string stderr = cc30util.StandardError.ReadToEnd();
                cc30util.WaitForExit();

                Assert.Equal("C2 unlock on\n", stderr);
            }
        }

        [Fact]
        public void SetWMI_ThenGetWMI_GivesTheValueBack()
        {
            var dchu = new DCHU();

            dchu.SetWMI(0x10, 0x1234);
            // Going by the asserts, the three-argument form places its second argument in the top
            // byte: 0x05 with 0x1234 reads back as 0x05001234.
            dchu.SetWMI(0x11, 0x05, 0x1234);

            Assert.Equal(0x1234, dchu.GetWMI(0x10));
            Assert.Equal(0x05001234, dchu.GetWMI(0x11));
        }

        [Fact]
        public void SetWMIPackage_ThenGetWMIPackage_GivesTheBufferBack()
        {
            var dchu = new DCHU();
            // The first and last bytes are marked, so a shortened or shifted buffer fails the
            // comparison.
            var package = new byte[256];
            package[0] = 0x42;
            package[255] = 0x24;

            dchu.SetWMIPackage(0x20, package);

            Assert.Equal(package, dchu.GetWMIPackage(0x20));
        }

        [Fact]
        public void WriteAppSettings_ThenReadAppSettings_GivesTheBytesAtThatPageAndOffset()
        {
            var dchu = new DCHU();

            dchu.WriteAppSettings(1, 4, 3, new byte[] { 1, 2, 3 });
            dchu.WriteAppSettings(2, 4, 1, new byte[] { 9 });

            // Reading page 1 from offset 3 for 5 bytes gives unwritten offset 3 as 0, then 1, 2
            // and 3, then 0 at offset 7. The 9 written to page 2 at offset 4 does not show, so
            // pages are kept apart.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 0 }, dchu.ReadAppSettings(1, 3, 5));
        }

        [Fact]
        public void SetH2RAM_SetsTheMasksBitsFromDataOrClearsThem()
        {
            var dchu = new DCHU();

            dchu.SetH2RAM(0x10, 0xF0, 0xF0);
            dchu.SetH2RAM(0x10, 0x03, 0x0F);
            // The mask picks the bits to change: mask 0xF0 with data 0xF0 sets the high nibble,
            // then data 0x03 under mask 0x0F sets the low nibble, which gives 0xF3.
            Assert.Equal(0xF3u, dchu.GetH2RAM(0x10));

            dchu.SetH2RAM(0x10, 0, 0x30);
            // Data 0 under mask 0x30 clears those two bits: 0xF3 becomes 0xC3. The next address
            // stays 0.
            Assert.Equal(0xC3u, dchu.GetH2RAM(0x10));
            Assert.Equal(0u, dchu.GetH2RAM(0x11));
        }

        [Fact]
        public void Write_ECRAM_SetsTheMasksBitsFromDataOrClearsThem()
        {
            var dchu = new DCHU();

            dchu.Write_ECRAM(0x0631, 0xF0, 0xF0);
            dchu.Write_ECRAM(0x0631, 0x03, 0x0F);
            Assert.Equal(new byte[] { 0xF3 }, dchu.Read_ECRAM(0x0631, 1));

            dchu.Write_ECRAM(0x0631, 0, 0x30);
            // Reading two bytes shows 0x0632 still 0, so each write changes only its own byte.
            Assert.Equal(new byte[] { 0xC3, 0 }, dchu.Read_ECRAM(0x0631, 2));
        }

        [Fact]
        public void GetECVersion_GivesTheEcsVersionTextUpToItsEnd()
        {
            Assert.Equal("1.07.04.12", new DCHU().GetECVersion());
        }
    }
}
