/*
 * Runs the registry jobs of Program.ExecWorkaround on keys under HKEY_LOCAL_MACHINE that
 * TestMachine.NewKey rebuilds for each test. It then checks the values left behind and the
 * event-log messages written during the run. Logged returns only the entries added during its
 * action, so each log assertion sees that job's messages alone. Main is called by reflection
 * because it is not public.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace CC30Workaround.Tests
{
    [Collection("Program")]
    public class RegistryJobsTests
    {
        const string Fingerprint = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";
        const string Network = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
        /// <summary>
        /// A format string: {0} takes the subsystem part of the hardware ID, so one test can set up
        /// two adapters under ControlSet001.
        /// </summary>
        const string Realtek = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_{0}&REV_15\01000000684CE00000\Device Parameters\WDF";

        [Fact]
        public void Utp_ClearsTheFingerprintReadersIdleInWorkingState()
        {
            // NewKey deletes and recreates the key, so the value is 1 here whatever an earlier run
            // left. The handle is closed at once because only the stored value matters.
            TestMachine.NewKey(Fingerprint, ("IdleInWorkingState", 1)).Close();

            var logged = TestMachine.Logged(() => Program.ExecWorkaround("utp"));

            Assert.Equal(0, TestMachine.Value(Fingerprint, "IdleInWorkingState"));
            Assert.Contains("CC30workaround, UncheckFingerPrintReaderSavePower, IdleInWorkingState=0", logged);
        }

        [Fact]
        public void Utp_WithoutTheFingerprintReadersKey_LogsThatItIsMissing()
        {
            // Deleting from the VID level removes the device's key and everything below it.
            // Passing false keeps this from throwing when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63", false);

            var logged = TestMachine.Logged(() => Program.ExecWorkaround("utp"));

            // Exactly one entry is expected, and it reports the key as null.
            Assert.Equal(new[] { "CC30workaround, UncheckFingerPrintReaderSavePower, pRegKey=null" }, logged);
        }

        [Fact]
        public void Dlp_SetsPowerSavingModeOffOnTheFirstAdapterThatHasIt()
        {
            TestMachine.NewKey(Network).Close();
            TestMachine.NewKey(Network + @"\0000", ("DriverDesc", "Wi-Fi")).Close();
            TestMachine.NewKey(Network + @"\0001", ("PowerSavingMode", "1")).Close();
            TestMachine.NewKey(Network + @"\0002", ("PowerSavingMode", "1")).Close();

            var logged = TestMachine.Logged(() => Program.ExecWorkaround("dlp"));

            var modes = new[] { TestMachine.Value(Network + @"\0001", "PowerSavingMode"), TestMachine.Value(Network + @"\0002", "PowerSavingMode") };
            // Assert.Single on "0" together with Contains "1" means exactly one of the two
            // adapters was changed, without fixing which one the job reaches first.
            Assert.Single(modes, "0");
            Assert.Contains("1", modes);
            Assert.Null(TestMachine.Value(Network + @"\0000", "PowerSavingMode"));
            Assert.Equal(new[] { "CC30workaround, Disable Realtek PCIe GBE Family Controller, PowerSavingMode=0" }, logged);
        }

        [Fact]
        public void Dlp_SkipsThePropertiesKey()
        {
            TestMachine.NewKey(Network).Close();
            // A Properties subkey holding PowerSavingMode must keep "1" and cause no log entry.
            TestMachine.NewKey(Network + @"\Properties", ("PowerSavingMode", "1")).Close();

            var logged = TestMachine.Logged(() => Program.ExecWorkaround("dlp"));

            Assert.Equal("1", TestMachine.Value(Network + @"\Properties", "PowerSavingMode"));
            Assert.Empty(logged);
        }

        [Fact]
        public void Elp_TurnsPowerSavingOnForEachAdapterAndTheRealtekWakeSettings()
        {
            TestMachine.NewKey(Network).Close();
            TestMachine.NewKey(Network + @"\Properties").Close();
            TestMachine.NewKey(Network + @"\0000", ("PowerSavingMode", "0")).Close();
            TestMachine.NewKey(Network + @"\0001", ("PnPCapabilities", 24)).Close();
            foreach (string subsystem in new[] { "96001558", "A5011558" })
                TestMachine.NewKey(string.Format(Realtek, subsystem), ("IdleInWorkingState", 0), ("WakeFromSleepState", 0)).Close();

            var logged = TestMachine.Logged(() => Program.ExecWorkaround("elp"));

            Assert.Equal("1", TestMachine.Value(Network + @"\0000", "PowerSavingMode"));
            // PnPCapabilities goes from 24 to 256, while its log message reports =1.
            Assert.Equal(256, TestMachine.Value(Network + @"\0001", "PnPCapabilities"));
            foreach (string subsystem in new[] { "96001558", "A5011558" })
            {
                Assert.Equal(1, TestMachine.Value(string.Format(Realtek, subsystem), "IdleInWorkingState"));
                Assert.Equal(1, TestMachine.Value(string.Format(Realtek, subsystem), "WakeFromSleepState"));
            }
            Assert.Contains("CC30workaround, Enable Realtek PCIe GBE Family Controller, PowerSavingMode=1", logged);
            Assert.Contains("CC30workaround, Enable Realtek PCIe GBE Family Controller, PnPCapabilities=1", logged);
            // The WakeFromSleepState message must appear exactly twice, once for each adapter key
            // set up above.
            Assert.Equal(2, logged.FindAll(entry => entry == "CC30workaround, Enable Realtek PCIe GBE Family Controller, WakeFromSleepState=1").Count);
        }

        [Theory]
        [InlineData("rdl", "CurrentControlSet", "LFP_NitRanges_FFFF", "CC30workaround, Unlock HDR Limit")]
        [InlineData("fs3fs", "ControlSet001", "ParadeMuxEdpLinkRateDataReloadTrigger", "CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker")]
        public void DisplayJobs_SetTheirValueOnEachNumberedDisplayAdapter(string function, string controlSet, string valueName, string message)
        {
            // The display class key sits under the control set that each job uses. The numbered
            // subkeys must get the value 1, while Configuration must get nothing.
            string display = @"SYSTEM\" + controlSet + @"\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            TestMachine.NewKey(display).Close();
            foreach (string subkey in new[] { "0000", "0001", "Configuration" })
                TestMachine.NewKey(display + @"\" + subkey).Close();

            var logged = TestMachine.Logged(() => Program.ExecWorkaround(function));

            Assert.Equal(1, TestMachine.Value(display + @"\0000", valueName));
            Assert.Equal(1, TestMachine.Value(display + @"\0001", valueName));
            Assert.Null(TestMachine.Value(display + @"\Configuration", valueName));
            Assert.Equal(new[] { message }, logged);
        }

        [Fact]
        public void Main_LogsAnUnknownFunctionAndAMissingOne()
        {
            // BindingFlags.NonPublic together with Static is needed to find Main, because it is
            // not public.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            var logged = TestMachine.Logged(() =>
            {
                main.Invoke(null, new object[] { new string[0] });
                main.Invoke(null, new object[] { new[] { "xyz" } });
            });

            // With no arguments the message ends at "=" with nothing after it. With "xyz" it
            // repeats the given name.
            Assert.Equal(new[] { "CC30workaround, Unknown function=", "CC30workaround, Unknown function=xyz" }, logged);
        }
    }
}
