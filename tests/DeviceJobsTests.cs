/*
 * Runs the device jobs of Program over a devices file through TestMachine.RunOnDevices and checks
 * each device's flags and problem afterwards, keyed by hardware ID. A Bystander in the network
 * class shows that unrelated devices keep their state. A removed USB device shows that jobs ending
 * in a scan bring removed devices back as Found. The Collection attribute groups these tests with
 * RegistryJobsTests, so xUnit does not run them in parallel, because they share the devices file
 * and Program.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CC30Workaround.Tests
{
    [Collection("Program")]
    public class DeviceJobsTests
    {
        const string Net = "{4d36e972-e325-11ce-bfc1-08002be10318}";
        const string Mouse = "{4d36e96f-e325-11ce-bfc1-08002be10318}";
        const string Usb = "{36fc9e60-c465-11cf-8056-444553540000}";
        const string SystemClass = "{4d36e97d-e325-11ce-bfc1-08002be10318}";
        // DevNode status flags and problem number.
        const string Started = "0x180200a 0";
        /// <summary>
        /// Disabled and Failed carry the same flags and differ only in problem number, 22 against
        /// 10. The tests tell the two apart by that field alone.
        /// </summary>
        const string Disabled = "0x1802402 22";
        const string Failed = "0x1802402 10";
        const string Stopped = "0x1802002 0";
        const string Removed = "0x0 0";
        const string Found = "0x8 0";
        const string Bystander = Net + " " + Started + @" PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15";
        const string RemovedDevice = Usb + " " + Removed + @" USB\VID_8087&PID_0026";

        [Fact]
        public void Rc_DisablesAndEnablesTheCardReaderThenScans()
        {
            // The card reader starts disabled and must end Started. The removed USB device must
            // end Found, which shows the job scanned afterwards.
            var devices = TestMachine.RunOnDevices("rc", Bystander, RemovedDevice,
                "{4d36e97b-e325-11ce-bfc1-08002be10318} " + Disabled + @" PCI\VEN_10EC&DEV_522A&SUBSYS_95011558&REV_01");

            Assert.Equal(Started, devices[@"PCI\VEN_10EC&DEV_522A&SUBSYS_95011558&REV_01"]);
            Assert.Equal(Found, devices[@"USB\VID_8087&PID_0026"]);
            Assert.Equal(Started, devices[@"PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15"]);
        }

        [Fact]
        public void Fh_RestartsTheFailedHdaRemovesTheFailedUsb31AndRestartsTheOther()
        {
            // Each device is told apart by class and state. The failed one in SystemClass is
            // restarted. The failed one in Usb is removed. The disabled one in Usb, which has
            // another hardware ID, is started.
            var devices = TestMachine.RunOnDevices("fh", Bystander,
                SystemClass + " " + Failed + @" PCI\VEN_10DE&DEV_1AEB&REV_A1",
                Usb + " " + Failed + @" PCI\VEN_10DE&DEV_1AEC&REV_A1",
                Usb + " " + Disabled + @" PCI\VEN_10DE&DEV_1ADB&REV_A1");

            Assert.Equal(Started, devices[@"PCI\VEN_10DE&DEV_1AEB&REV_A1"]);
            Assert.Equal(Removed, devices[@"PCI\VEN_10DE&DEV_1AEC&REV_A1"]);
            Assert.Equal(Started, devices[@"PCI\VEN_10DE&DEV_1ADB&REV_A1"]);
            Assert.Equal(Started, devices[@"PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15"]);
        }

        [Fact]
        public void Fh_LeavesAnHdaAndUsb31WithoutAProblemAlone()
        {
            // A Stopped device has problem 0, and a Started one has none either, so fh must leave
            // both as they were.
            var devices = TestMachine.RunOnDevices("fh",
                SystemClass + " " + Stopped + @" PCI\VEN_10DE&DEV_1AEB&REV_A1",
                Usb + " " + Started + @" PCI\VEN_10DE&DEV_1ADA&REV_A1");

            Assert.Equal(Stopped, devices[@"PCI\VEN_10DE&DEV_1AEB&REV_A1"]);
            Assert.Equal(Started, devices[@"PCI\VEN_10DE&DEV_1ADA&REV_A1"]);
        }

        [Fact]
        public void Fpm_DisablesAndEnablesTheTouchpadThenScans()
        {
            var devices = TestMachine.RunOnDevices("fpm", Bystander, RemovedDevice,
                Mouse + " " + Disabled + @" ACPI\VEN_ETD&DEV_0465");

            Assert.Equal(Started, devices[@"ACPI\VEN_ETD&DEV_0465"]);
            Assert.Equal(Found, devices[@"USB\VID_8087&PID_0026"]);
        }

        [Theory]
        [InlineData("ccd", Usb, @"USB\VID_04F2&PID_B729&REV_0013")]
        [InlineData("npcf", "{62f9c741-b25a-46ce-b54c-9bccce08b6f2}", @"ACPI\VEN_NVDA&DEV_0820")]
        public void OnOffJobs_DisableAndEnableTheirDevice(string function, string deviceClass, string hardwareId)
        {
            string device = deviceClass + " " + Started + " " + hardwareId;

            var off = TestMachine.RunOnDevices(function + "off", Bystander, device);
            // The on run starts from the state that the off run left, so the pair is tested as a
            // sequence. The job names are the function name with "off" or "on" appended.
            var on = TestMachine.RunOnDevices(function + "on", Bystander, deviceClass + " " + off[hardwareId] + " " + hardwareId);

            Assert.Equal(Disabled, off[hardwareId]);
            Assert.Equal(Started, on[hardwareId]);
            Assert.Equal(Started, on[@"PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15"]);
        }

        [Fact]
        public void Ucsi_ShowsEachUcmDeviceAndRestartsTheUcsiDevice()
        {
            const string Ucm = "{e6f1aa1c-7f3b-4473-b2e8-c97d8ac71d53}";
            int boxesClosed = 0;
            Dictionary<string, string> devices = null;
            // The ucsi job shows message boxes that block until they are closed, so it runs on its
            // own thread. Meanwhile this thread polls every 200 ms and closes each visible form.
            var job = new Thread(() => devices = TestMachine.RunOnDevices("ucsi", Bystander, RemovedDevice,
                Ucm + " " + Started + @" ACPI\VEN_PNP&DEV_0CA0",
                Ucm + " " + Disabled + @" ACPI\VEN_USB&DEV_C000"));
            job.Start();
            while (!job.Join(200))
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.Visible).ToList())
                {
                    // Close is marshalled with Invoke onto the thread that owns the form, because
                    // forms must be closed from that thread.
                    box.Invoke(new MethodInvoker(box.Close));
                    boxesClosed++;
                }
            }

            // Two boxes are expected, one for each device in the Ucm class, whether it was started
            // or disabled.
            Assert.Equal(2, boxesClosed);
            Assert.Equal(Started, devices[@"ACPI\VEN_USB&DEV_C000"]);
            Assert.Equal(Found, devices[@"USB\VID_8087&PID_0026"]);
        }

        [Fact]
        public void DeviceJobs_LeaveDevicesOfAnotherClassAlone()
        {
            // Several of these hardware IDs are ones that other tests act on, placed here in a
            // different class. The failed Usb entry also lacks the revision part.
            string[] devices =
            {
                Net + " " + Started + @" PCI\VEN_1217&DEV_8621",
                Usb + " " + Started + @" ACPI\VEN_SYNA&DEV_1201",
                Mouse + " " + Started + @" USB\VID_04F2&PID_B729",
                SystemClass + " " + Started + @" ACPI\VEN_NVDA&DEV_0820",
                Usb + " " + Failed + @" PCI\VEN_10DE&DEV_1AEB",
            };

            // Each job's result is compared with Parse of the unchanged input, so a change to any
            // line fails.
            foreach (string function in new[] { "rc", "fh", "fpm", "ccdoff", "npcfoff" })
                Assert.Equal(TestMachine.Parse(devices), TestMachine.RunOnDevices(function, devices));
        }
    }
}
