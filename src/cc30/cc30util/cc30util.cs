/*
 * Applies one hardware workaround per run, chosen by a substring of the first command-line
 * argument, and logs progress to the Windows event log. Most device fixes take the same path:
 * build a SetupAPI list of devices of all classes, walk it by index until ERROR_NO_MORE_ITEMS,
 * filter by setup class GUID, read the hardware-ID string, and on the first match query the
 * devnode status before disabling, enabling, removing or restarting the device. The other fixes
 * write power or display values straight into registry keys, and one sends a byte command through
 * DCHU.SetWMIPackageEx. SetupAPI errors become exceptions in CheckError and are swallowed by each
 * fix's catch, while its finally block frees the device list.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;

namespace CC30Workaround
{
    /// <summary>
    /// Holds every interop declaration, class GUID and workaround routine as static members;
    /// nothing is instantiated, and the only field written at run time is workaroundFunction.
    /// </summary>
    static class Program
    {
        // Flag values for the SetupDiGetClassDevs function.
        const uint DIGCF_DEFAULT = 0x00000001;
        const uint DIGCF_PRESENT = 0x00000002;
        /// <summary>
        /// The enumerations below pass only this flag, with Guid.Empty. The list therefore holds
        /// devices of every setup class, including devices not currently present, and the class
        /// filtering happens per device in managed code.
        /// </summary>
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        // Constants from winerror.h
        const uint ERROR_INVALID_DATA = 13;
        /// <summary>
        /// The enumeration loops stop when SetupDiEnumDeviceInfo leaves this code as the last
        /// error. ERROR_INVALID_DATA above is how GetStringPropertyForDevice recognises a property
        /// that is not set.
        /// </summary>
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;

        // Device installation function code for a property change.
        const uint DIF_PROPERTYCHANGE = 0x00000012;

        // CfgMgr32 CONSTANTS
        const Int32 CR_SUCCESS = 0;

        // DEVNODE Status
        const int DeviceFailed = 0;
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;
        // Device Problem
        const int DN_HAS_PROBLEM = 0x00000400;       // Devnode has a problem
        const int CM_PROB_DISABLED = 22;             // the devnode has been disabled
        const int DN_PRIVATE_PROBLEM = 0x00008000;       // ConfigMG private problem
        const int DN_STARTED = 0x00000008; // Is currently configured

        const int CM_LOCATE_DEVNODE_NORMAL = 0x00000000;

        #region Interop Definitions

        /// <summary>
        /// Sequential layout keeps cbSize ahead of InstallFunction as SetupAPI reads them; cbSize
        /// is filled from Marshal.SizeOf before each use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        };

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet,
            uint memberIndex,
            out SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// The structure that represents the Device Information.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// Must equal the marshaled size of the struct before the first SetupDiEnumDeviceInfo
            /// call; each enumeration sets it once from Marshal.SizeOf.
            /// </summary>
            public uint cbSize;
            /// <summary>
            /// Setup class of the entry, compared with the static class GUIDs to choose which
            /// devices get their hardware IDs read.
            /// </summary>
            public Guid classGuid;
            /// <summary>
            /// Devnode handle that the CfgMgr32 status, disable and enable calls use for the same
            /// device.
            /// </summary>
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// Passed to SetupDiSetClassInstallParams together with its own marshaled size. StateChange
        /// takes a StateChangeAction value, Scope takes a Scopes value, and HwProfile 0 selects the
        /// current hardware profile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData,
            [In] ref SP_PROPCHANGE_PARAMS classInstallParams,
            uint ClassInstallParamsSize);
        /// <summary>
        /// With DIGCF_ALLCLASSES the class GUID argument is ignored, which is why the callers can
        /// pass a reference to Guid.Empty.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevsW(
            [In] ref Guid ClassGuid,
            [In, MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
            IntPtr parent,
            uint flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiRemoveDevice(
            IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData);

        #region Enumerations

        /// <summary>
        /// The Scopes enum
        /// </summary>
        internal enum Scopes
        {
            // values from DICS_FLAG in setupapi.h
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004
        }

        /// <summary>
        /// Enumerated values that define state change actions.
        /// </summary>
        internal enum StateChangeAction
        {
            Enable = 1,              // enable device
            Disable = 2,             // disable device

            PropChange = 3,          // restart device
            Start = 4,               // start device
            Stop = 5                 // stop device
        }

        /// <summary>
        /// This Enumeration specifies defined DevInfo Properties
        /// </summary>
        public enum SPDRP : int
        {
            SPDRP_DEVICEDESC = 0x00000000, // DeviceDesc (R/W)
            SPDRP_HARDWAREID = 0x00000001, // HardwareID (R/W)
            SPDRP_COMPATIBLEIDS = 0x00000002, // CompatibleIDs (R/W)
            SPDRP_UNUSED0 = 0x00000003, // unused
            SPDRP_SERVICE = 0x00000004, // Service (R/W)
            SPDRP_UNUSED1 = 0x00000005, // unused
            SPDRP_UNUSED2 = 0x00000006, // unused
            SPDRP_CLASS = 0x00000007, // Class (R--tied to ClassGUID)
            SPDRP_CLASSGUID = 0x00000008, // ClassGUID (R/W)
            SPDRP_DRIVER = 0x00000009, // Driver (R/W)
            SPDRP_CONFIGFLAGS = 0x0000000A, // ConfigFlags (R/W)
            SPDRP_MFG = 0x0000000B, // Mfg (R/W)
            SPDRP_FRIENDLYNAME = 0x0000000C, // FriendlyName (R/W)
            SPDRP_LOCATION_INFORMATION = 0x0000000D, // LocationInformation (R/W)
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E, // PhysicalDeviceObjectName (R)
            SPDRP_CAPABILITIES = 0x0000000F, // Capabilities (R)
            SPDRP_UI_NUMBER = 0x00000010, // UiNumber (R)
            SPDRP_UPPERFILTERS = 0x00000011, // UpperFilters (R/W)
            SPDRP_LOWERFILTERS = 0x00000012, // LowerFilters (R/W)
            SPDRP_BUSTYPEGUID = 0x00000013, // BusTypeGUID (R)
            SPDRP_LEGACYBUSTYPE = 0x00000014, // LegacyBusType (R)
            SPDRP_BUSNUMBER = 0x00000015, // BusNumber (R)
            SPDRP_ENUMERATOR_NAME = 0x00000016, // Enumerator Name (R)
            SPDRP_SECURITY = 0x00000017, // Security (R/W, binary form)
            SPDRP_SECURITY_SDS = 0x00000018, // Security (W, SDS form)
            SPDRP_DEVTYPE = 0x00000019, // Device Type (R/W)
            SPDRP_EXCLUSIVE = 0x0000001A, // Device is exclusive-access (R/W)
            SPDRP_CHARACTERISTICS = 0x0000001B, // Device Characteristics (R/W)
            SPDRP_ADDRESS = 0x0000001C, // Device Address (R)
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D, // UiNumberDescFormat (R/W)
            SPDRP_DEVICE_POWER_DATA = 0x0000001E, // Device Power Data (R)
            SPDRP_REMOVAL_POLICY = 0x0000001F, // Removal Policy (R)
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020, // Hardware Removal Policy (R)
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021, // Removal Policy Override (RW)
            SPDRP_INSTALL_STATE = 0x00000022, // Device Install State (R)
            SPDRP_LOCATION_PATHS = 0x00000023, // Device Location Paths (R)
        }
        #endregion
        /// <summary>
        /// Called with a fixed buffer; RequiredSize comes back as the byte count of the property
        /// data, which GetStringPropertyForDevice then uses as its copy length.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In]       ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [Out][In] ref uint RequiredSize
            );

        #endregion Interop Definitions

        #region cfgmgr32 Definitions
        /// <summary>
        /// Returns CR_SUCCESS (0) once pulStatus and pulProblemNumber are filled; callers compare
        /// the return with CR_SUCCESS and some then test DN_HAS_PROBLEM in the status.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        extern static Int32
        CM_Get_DevNode_Status(
            ref Int32 pulStatus,
            ref Int32 pulProblemNumber,
            UInt32 dnDevInst,
            Int32 ulFlags
        );
        #endregion


        [DllImport("User32.dll")]
        private static extern Int32 SendMessage(int hWnd, int Msg,
            int wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Field order follows the Win32 COPYDATASTRUCT so the struct can be passed by reference as
        /// the lParam of SendMessage.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public uint lpData;
        };

        #region Read ini file
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private static extern int FindWindow(string lpClassName,
        string lpWindowName);

        /// <summary>
        /// Reads a string from an INI-format file into retStr, limited to bufferSize characters,
        /// and falls back to def when the key is absent.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section,
        string key, string def, StringBuilder retStr, int bufferSize, string filePath);

        [DllImport("DataAddress.dll")]
        private static extern uint DataAddress(IntPtr data1);
        #endregion

        #region Device Manager Related
        /// <summary>
        /// With a null device ID and CM_LOCATE_DEVNODE_NORMAL this yields the root devnode, which
        /// ScanForHardwareChanges then reenumerates.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern uint CM_Locate_DevNode(ref uint DevInst, string pDeviceID, uint Flags);
        [DllImport("cfgmgr32.dll", SetLastError = true)]
        public static extern uint CM_Reenumerate_DevNode(uint DevInst, uint Flags);
        /// <summary>
        /// Returns CR_SUCCESS (0) on success; the workarounds pass either flag 0 or flag 8 and keep
        /// the result only in a local.
        /// </summary>
        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Disable_DevNode(uint dnDevInst, uint ulFlags);
        [DllImport("CfgMgr32.dll", SetLastError = true)]
        public static extern int CM_Enable_DevNode(uint dnDevInst, uint ulFlags);
        [DllImport("Setupapi", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SetupDiOpenDevRegKey(
                                IntPtr hDeviceInfoSet,
                                ref SP_DEVINFO_DATA deviceInfoData,
                                uint scope,
                                uint hwProfile,
                                uint parameterRegistryValueKind,
                                uint samDesired
                                );
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", SetLastError = true,
            CharSet = CharSet.Unicode)]
        static extern int RegQueryValueEx(
            IntPtr hKey,
            string lpValueName,
            int lpReserved,
            out uint lpType,
            byte[] lpData,
            ref uint lpcbData);
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int RegCloseKey(IntPtr hKey);

        /// <summary>
        /// Setup class GUIDs compared with SP_DEVINFO_DATA.classGuid. Guid equality compares
        /// values, so letter case in these strings does not matter; ComPort and Ports hold the same
        /// GUID.
        /// </summary>
        private static Guid ComPort = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        private static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        private static Guid Sensor = new Guid("5175d334-c371-4806-b3ba-71fd53c9258d");
        private static Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        private static Guid CDROM = new Guid("4D36E965-E325-11CE-BFC1-08002BE10318");
        private static Guid DiskDrive = new Guid("4D36E967-E325-11CE-BFC1-08002BE10318");
        private static Guid Display = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        private static Guid FDC = new Guid("4D36E969-E325-11CE-BFC1-08002BE10318");
        private static Guid FloppyDisk = new Guid("4D36E980-E325-11CE-BFC1-08002BE10318");
        private static Guid HDC = new Guid("4D36E96A-E325-11CE-BFC1-08002BE10318");
        private static Guid HIDClass = new Guid("745A17A0-74D3-11D0-B6FE-00A0C90F57DA");
        private static Guid IEEE1394 = new Guid("6BDD1FC1-810F-11D0-BEC7-08002BE2092F");
        private static Guid Image = new Guid("6BDD1FC6-810F-11D0-BEC7-08002BE2092F");
        private static Guid Keyboard = new Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");
        private static Guid Modem = new Guid("4D36E96D-E325-11CE-BFC1-08002BE10318");
        private static Guid Mouse = new Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
        private static Guid Media = new Guid("4D36E96C-E325-11CE-BFC1-08002BE10318");
        private static Guid Ports = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        private static Guid SCSIAdapter = new Guid("4D36E97B-E325-11CE-BFC1-08002BE10318");
        private static Guid SystemGuid = new Guid("4D36E97D-E325-11CE-BFC1-08002BE10318");
        private static Guid MTD = new Guid("4D36E970-E325-11CE-BFC1-08002BE10318");
        private static Guid SoftwareDevices = new Guid("62F9C741-B25A-46CE-B54C-9BCCCE08B6F2");
        /// <summary>
        /// Matched by FixPDxxPNx_USCI_DisableEnable; the other device routines filter on
        /// SystemGuid, USB, MTD, SCSIAdapter, Mouse or SoftwareDevices.
        /// </summary>
        private static Guid UCM = new Guid("e6f1aa1c-7f3b-4473-b2e8-c97d8ac71d53");

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupUninstallOEMInf(string InfFileName, SetupUOInfFlags Flags,
            IntPtr Reserved);
        [Flags]
        private enum SetupUOInfFlags : uint
        {
            NONE = 0,
            SUOI_FORCEDELETE = 0x0001
        }
        #endregion

        /// <summary>
        /// Windows Forms expects a single-threaded apartment, and the UCSI routine shows a
        /// MessageBox on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is read. With no arguments workaroundFunction stays empty,
            // no branch matches, and the run only logs "Unknown function=".
            if (args.Length > 0)
            {
                workaroundFunction = args[0];
            }
            ExecWorkaround(workaroundFunction);
        }

        /// <summary>
        /// Holds the first command-line argument, or an empty string when there is none; Main hands
        /// it to ExecWorkaround.
        /// </summary>
        public static string workaroundFunction = "";
        /// <summary>
        /// Lower-cases the argument and tests the substrings in the order written, and only the
        /// first matching branch runs. For example, "fh-utp" runs the fingerprint branch because
        /// "utp" is tested before "fh". Because matching uses Contains, any text around a code is
        /// ignored.
        /// </summary>
        public static void ExecWorkaround(string function)
        {
            if (function.ToLower().Contains("utp"))
            {
                UncheckFingerPrintReaderSavePower();
            }
            else if (function.ToLower().Contains("dlp"))
            {
                DisableNetworkPowerSavingMode();
            }
            else if (function.ToLower().Contains("elp"))
            {
                EnableNetworkPowerSavingMode();
            }
            else if (function.ToLower().Contains("rc"))
            {
                // After the card reader is cycled, a 5000 ms pause comes before the whole device
                // tree is reenumerated from the root devnode.
                FixNLxxRU_CardReader_DisableEnable();
                DebugLog("CC30workaround, CardReader_DisableEnable");
                System.Threading.Thread.Sleep(5000);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, ScanForHardwareChanges");
            }
            else if (function.ToLower().Contains("fh"))
            {
                // Three separate fixes run back to back: the HDA restart, the USB removal and
                // restart, and, after a 1000 ms pause, a plain disable and enable of another USB
                // controller. Each one builds and frees its own device list.
                FixNH50Ax_HDA();
                FixNH50Ax_USB31();
                System.Threading.Thread.Sleep(1000);
                FixNH50ADS_USB31();
                DebugLog("CC30workaround, Fix HDA");
            }
            else if (function.ToLower().Contains("fpm"))
            {
                // The touchpad cycle is followed by a 2000 ms pause and a rescan from the root
                // devnode.
                FixNHxxEREP_PS2Mouse_DisableEnable();
                System.Threading.Thread.Sleep(2000);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, fix PS2 Mouse");
            }
            else if (function.ToLower().Contains("ccdon"))
            {
                // "ccdon" is tested before "ccdoff", but neither string contains the other, so the
                // order does not change which branch runs.
                V150PNxSetCCD(1);
                DebugLog("CC30workaround, CCD On");
            }
            else if (function.ToLower().Contains("ccdoff"))
            {
                V150PNxSetCCD(0);
                DebugLog("CC30workaround, CCD Off");
            }
            else if(function.ToLower().Contains("rdl"))
            {
                NP60HPHL_RemoveHDRLimit();
                DebugLog("CC30workaround, Unlock HDR Limit");
            }
            else if(function.ToLower().Contains("fs3fs"))
            {
                NP60PNPHL_FixS3ResumeScreenFlicker();
                DebugLog("CC30workaround, Fix 165MHz Panel S3 resume Screen Flicker");
            }
            else if (function.ToLower().Contains("npcfon"))
            {
                // The npcf codes follow the same on/off pattern as ccd, but they act on a
                // software-class device and write no log entry.
                V150PNxSetNPCF(1);
            }
            else if (function.ToLower().Contains("npcfoff"))
            {
                V150PNxSetNPCF(0);
            }
            else if (function.ToLower().Contains("c2"))
            {
                // Waits 120000 ms (two minutes) before sending the command, and the process stays
                // alive for that whole time.
                System.Threading.Thread.Sleep(120000);
                FixNH5xJNx_Unlock_C2();
                DebugLog("CC30workaround, Fix Unlock C2");
            }
            else if (function.ToLower().Contains("ucsi"))
            {
                // Waits 15000 ms before cycling the device, then 100 ms more before rescanning
                // from the root devnode.
                System.Threading.Thread.Sleep(15000);
                FixPDxxPNx_USCI_DisableEnable();
                System.Threading.Thread.Sleep(100);
                ScanForHardwareChanges();
                DebugLog("CC30workaround, USCI Device Disable/Enable");
            }
            else
            {
                DebugLog("CC30workaround, Unknown function=" + function);
            }
        }

        
        /// <summary>
        /// Creates a new EventLog object on each call and writes an information entry to the
        /// "OutLog" log under the "PowerBIOSServer_Out" source. If the source is not yet
        /// registered, WriteEntry tries to register it, which needs administrative rights. There is
        /// no catch here, so any exception reaches the caller.
        /// </summary>
        public static void DebugLog(string log)
        {
            EventLog DebugLogEvent = new EventLog();
            DebugLogEvent.Source = "PowerBIOSServer_Out";
            DebugLogEvent.Log = "OutLog";
            DebugLogEvent.WriteEntry(log);
        }

        /// <summary>
        /// Finds the first network-class driver subkey that already holds a PowerSavingMode value
        /// and sets that value to the string "0"; adapters after it are left unchanged.
        /// </summary>
        private static void DisableNetworkPowerSavingMode()
        {
            string NetKeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            string PowerSavingModepath = null;

            RegistryKey rk = Registry.LocalMachine;
            // The class key is opened writable, but each numbered subkey below is opened
            // read-only, so writes go through Registry.SetValue with the full key name rather than
            // through the subkey handle.
            RegistryKey NetKey = rk.OpenSubKey(NetKeyPath, true);
            RegistryKey NetSubKey = null;
            string[] NetkeyNameArray = NetKey.GetSubKeyNames();
            
            foreach (string netkeyname in NetkeyNameArray)
            {
                // "Properties" sits beside the numbered driver subkeys and is skipped; ToLower
                // makes the comparison case-insensitive.
                if (netkeyname.ToLower().Equals("properties"))
                    continue;

                NetSubKey = NetKey.OpenSubKey(netkeyname);

                if (NetSubKey.GetValue("PowerSavingMode") != null)
                {
                    // RegistryKey.ToString gives the full name starting with HKEY_LOCAL_MACHINE,
                    // the form Registry.SetValue expects. Passing a string stores the value as
                    // REG_SZ.
                    PowerSavingModepath = NetSubKey.ToString();
                    Registry.SetValue(PowerSavingModepath, "PowerSavingMode", "0");
                    DebugLog("CC30workaround, Disable Realtek PCIe GBE Family Controller, PowerSavingMode=0");
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the disable routine, this one visits every adapter subkey. It then sets two power
        /// values under two fixed device-instance keys when those keys exist.
        /// </summary>
        private static void EnableNetworkPowerSavingMode()
        {
            string NetKeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            string PowerSavingModepath = null;

            RegistryKey rk = Registry.LocalMachine;
            RegistryKey NetKey = rk.OpenSubKey(NetKeyPath, true);
            RegistryKey NetSubKey = null;

            string[] NetkeyNameArray = NetKey.GetSubKeyNames();
           
            foreach (string netkeyname in NetkeyNameArray)
            {
   
                if (netkeyname.ToLower().Equals("properties"))
                    continue;

                NetSubKey = NetKey.OpenSubKey(netkeyname);
                string[] NetkeyvalueName = NetSubKey.GetValueNames();
              
                bool IsModified = false;

                // Values are visited in the order GetValueNames returns them, and the loop stops
                // right after PowerSavingMode is written. PnPCapabilities is therefore updated
                // only if it comes earlier in that order, or if PowerSavingMode is absent.
                foreach (string valuename in NetkeyvalueName)
                {
                    if (valuename.Equals("PowerSavingMode"))
                    {
                        PowerSavingModepath = NetSubKey.ToString();
                        Registry.SetValue(PowerSavingModepath, "PowerSavingMode", "1");
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, PowerSavingMode=1");
                        IsModified = true;
                    }

                    if (valuename.Equals("PnPCapabilities"))
                    {
                        // Written as a REG_DWORD of 256 (0x100) through the full key name, because
                        // NetSubKey is read-only.
                        Registry.SetValue(NetSubKey.ToString(), "PnPCapabilities", 256, RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, PnPCapabilities=1");
                    }

                    if (IsModified)
                        break;
                }

                // Each subkey handle is closed before the next one is opened; NetKey itself is
                // reused below for the fixed device paths.
                NetSubKey.Close();
            }

            //PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15
            string NetKeyPath2 = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_96001558&REV_15\01000000684CE00000\Device Parameters\WDF";
            // OpenSubKey returns null when this device instance key does not exist, which skips
            // the block; this path goes through ControlSet001 rather than CurrentControlSet.
            NetKey = rk.OpenSubKey(NetKeyPath2, true);
            if (NetKey != null)
            {
                string[] ValueNameArray = NetKey.GetValueNames();
                // Each of the two values is set to DWORD 1 only if it already exists under the
                // key; missing values are not created.
                foreach (string valuename in ValueNameArray)
                {
                    if (valuename.Equals("IdleInWorkingState"))
                    {
                        PowerSavingModepath = NetKey.ToString();
                        Registry.SetValue(PowerSavingModepath, "IdleInWorkingState", 1, RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, IdleInWorkingState=1");
                    }

                    if (valuename.Equals("WakeFromSleepState"))
                    {
                        PowerSavingModepath = NetKey.ToString();
                        Registry.SetValue(PowerSavingModepath, "WakeFromSleepState", 1, RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, WakeFromSleepState=1");
                    }
                }
            }

            //PCI\VEN_10EC&DEV_8168&SUBSYS_A5011558&REV_15
            string NetKeyPath3 = @"SYSTEM\ControlSet001\Enum\PCI\VEN_10EC&DEV_8168&SUBSYS_A5011558&REV_15\01000000684CE00000\Device Parameters\WDF";
            RegistryKey rk3 = Microsoft.Win32.Registry.LocalMachine;
            // Same handling as the key above, applied to a second subsystem variant of the
            // adapter.
            NetKey = rk3.OpenSubKey(NetKeyPath3, true);
            if (NetKey != null)
            {
                string[] ValueNameArray = NetKey.GetValueNames();
                foreach (string valuename in ValueNameArray)
                {
                    if (valuename.Equals("IdleInWorkingState"))
                    {
                        PowerSavingModepath = NetKey.ToString();
                        Registry.SetValue(PowerSavingModepath, "IdleInWorkingState", 1, RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, IdleInWorkingState=1");
                    }

                    if (valuename.Equals("WakeFromSleepState"))
                    {
                        PowerSavingModepath = NetKey.ToString();
                        Registry.SetValue(PowerSavingModepath, "WakeFromSleepState", 1, RegistryValueKind.DWord);
                        DebugLog("CC30workaround, Enable Realtek PCIe GBE Family Controller, WakeFromSleepState=1");
                    }
                }
            }
        }

        /// <summary>
        /// Writes IdleInWorkingState = 0 into the fixed WDF parameters key of one USB device
        /// instance; an int passed to SetValue is stored as REG_DWORD. When the key is absent, only
        /// a log entry is written.
        /// </summary>
        private static void UncheckFingerPrintReaderSavePower()
        {
            string FingerPrintReaderKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB\VID_04F3&PID_0C63\5&2698d51a&0&5\Device Parameters\WDF";

            RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey pRegKey = rk.OpenSubKey(FingerPrintReaderKeyPath, true);
            if (pRegKey != null)
            {
                pRegKey.SetValue("IdleInWorkingState", 0);
                DebugLog("CC30workaround, UncheckFingerPrintReaderSavePower, IdleInWorkingState=0");
                pRegKey.Close();
            }
            else
            {
                DebugLog("CC30workaround, UncheckFingerPrintReaderSavePower, pRegKey=null");
            }
        }

        /// <summary>
        /// Uses the error passed in, or reads the thread's last Win32 error when lasterror is left
        /// at -1, and throws ApplicationException for any nonzero code. The callers' bare catch
        /// turns that throw into a silent return, ending the current fix.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int error = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (error != 0)
                throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", error, message));
        }

        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            uint proptype, ressize;
            IntPtr prop = IntPtr.Zero;
            try
            {
                // 512 bytes hold 256 UTF-16 characters, counting the null separators of a
                // multi-string; RequiredSize is reported in bytes, not characters.
                uint buffersize = 512;
                prop = Marshal.AllocHGlobal((int)buffersize);
                ressize = 0;
                // The Boolean result is not read; success is judged from the last Win32 error,
                // fetched after the copy.
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId,
                    out proptype, prop, buffersize, ref ressize);
                // Copies exactly ressize bytes, so a 120-byte property becomes a 120-byte array
                // that decodes to 60 characters. If the call leaves RequiredSize untouched,
                // ressize stays 0 and the array is empty.
                byte[] bytearray = new byte[ressize];
                Marshal.Copy(prop, bytearray, 0, (int)ressize);
                // ERROR_INVALID_DATA (13) means the device has no such property, so null is
                // returned and the caller skips the device; any other nonzero error is thrown by
                // CheckError.
                int lasterror = Marshal.GetLastWin32Error();
                if (lasterror == ERROR_INVALID_DATA)
                    return null;
                CheckError("SetupDiGetDeviceProperty", lasterror);
                // Hardware IDs are stored as a multi-string, so the decoded text holds every ID of
                // the device joined by null characters, and the callers' Contains can match any
                // one of them.
                return Encoding.Unicode.GetString(bytearray);
            }
            finally
            {
                if (prop != IntPtr.Zero)
                    Marshal.FreeHGlobal(prop);
            }
        }

        /// <summary>
        /// Returns 0 on success, -1 when the root devnode cannot be located, and -2 when
        /// reenumeration fails; the callers in ExecWorkaround do not use the value.
        /// </summary>
        public static int ScanForHardwareChanges()
        {
            uint DevInst = 0;
            // Call as an initialization
            uint ReturnStatus = CM_Locate_DevNode(ref DevInst, null, CM_LOCATE_DEVNODE_NORMAL);
            // CR_SUCCESS is 0, so any other CONFIGRET code ends the scan before reenumeration.
            if (ReturnStatus != CR_SUCCESS)
                return -1;

            // 0x00000004 is provided as scanning because it rescans for devices even if their problem flags are set
            ReturnStatus = CM_Reenumerate_DevNode(DevInst, 0x00000004);
            if (ReturnStatus != CR_SUCCESS)
                return -2;

            return 0;
        }
        /// <summary>
        /// Handles the first system-class device whose hardware IDs contain either listed PCI ID.
        /// Only when its devnode reports a problem is it disabled, left for 2000 ms and enabled
        /// again, both steps through DIF_PROPERTYCHANGE class-install parameters.
        /// </summary>
        private static void FixNH50Ax_HDA()
        {
            Guid guid = System.Guid.Empty; // get the class guid
            IntPtr info = IntPtr.Zero;
            bool result = false;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                // CheckError reads the last error right after the call, so any nonzero code left
                // by SetupDiGetClassDevsW throws, and the routine exits through the catch.
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                // The marshaled size differs between 32-bit and 64-bit processes because of the
                // IntPtr field, which is why it is computed rather than written as a literal.
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                // memberIndex grows after every pass, including after a continue, so a skipped
                // device never stalls the walk.
                for (; ; memberIndex++)
                {
                    // The loop ends only when the last error reads ERROR_NO_MORE_ITEMS. For
                    // example, with 150 devices the call at index 150 sets it and the loop breaks.
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        // Only system-class entries reach the property read; every other class
                        // moves straight to the next index.
                        if (data.classGuid == SystemGuid)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"PCI\VEN_10DE&DEV_1AEB")
                                    || sData.Contains(@"PCI\VEN_10DE&DEV_10F9"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    // A non-success return skips this device and continues with
                                    // the next index; on success, DeviceStatus holds DN_* bits.
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (DeviceCurrentState != CR_SUCCESS)
                                        continue;
                                    // A device without a problem falls through to the return
                                    // below, so the first matching device ends the search whether
                                    // or not it was repaired.
                                    if ((DeviceStatus & DN_HAS_PROBLEM) != 0)
                                    {
                                        DebugLog("Fix " + sData);
                                        // PropertyChange
                                        SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                                        header.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(header);
                                        header.InstallFunction = DIF_PROPERTYCHANGE;
                                        SP_PROPCHANGE_PARAMS chgParams = new SP_PROPCHANGE_PARAMS();
                                        chgParams.ClassInstallHeader = header;
                                        // The same parameter block serves both steps: set it,
                                        // apply it with SetupDiChangeState, then change only
                                        // StateChange and apply again. The params must be set
                                        // before each SetupDiChangeState call, because that call
                                        // carries out the stored request.
                                        chgParams.StateChange = (uint)StateChangeAction.Disable;
                                        chgParams.Scope = (uint)Scopes.ConfigSpecific;
                                        chgParams.HwProfile = 0;
                                        result = SetupDiSetClassInstallParams(info, ref data, ref chgParams, (uint)System.Runtime.InteropServices.Marshal.SizeOf(chgParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        result = SetupDiChangeState(info, ref data);
                                        CheckError("SetupDiChangeState");
                                        System.Threading.Thread.Sleep(2000);
                                        chgParams.StateChange = (uint)StateChangeAction.Enable;
                                        result = SetupDiSetClassInstallParams(info, ref data, ref chgParams, (uint)System.Runtime.InteropServices.Marshal.SizeOf(chgParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        result = SetupDiChangeState(info, ref data);
                                        CheckError("SetupDiChangeState");
                                    }
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { return; }
            finally
            {
                // Frees the list built by SetupDiGetClassDevsW whenever the handle is non-zero,
                // including after an early return or a swallowed exception; each device routine
                // ends with the same cleanup.
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Acts on the first USB-class device whose hardware IDs contain either listed PCI ID, and
        /// only when its devnode reports a problem. The device is removed with SetupDiRemoveDevice,
        /// and 2000 ms later SetupDiChangeState is called on the same entry.
        /// </summary>
        private static void FixNH50Ax_USB31()
        {
            Guid guid = System.Guid.Empty; // get the class guid
            IntPtr info = IntPtr.Zero;
            bool result = false;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                for (; ; memberIndex++)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == USB)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"PCI\VEN_10DE&DEV_1AEC")
                                    || sData.Contains(@"PCI\VEN_10DE&DEV_1ADA"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (DeviceCurrentState != CR_SUCCESS)
                                        continue;
                                    if ((DeviceStatus & DN_HAS_PROBLEM) != 0)
                                    {
                                        DebugLog("Fix " + sData);
                                        // The removal's return value is not read, so only the
                                        // later SetupDiChangeState error goes through CheckError.
                                        SetupDiRemoveDevice(info, ref data);
                                        System.Threading.Thread.Sleep(2000);
                                        result = SetupDiChangeState(info, ref data);
                                        CheckError("SetupDiChangeState");
                                    }
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Disables and re-enables, 500 ms apart, the first USB-class device whose IDs contain the
        /// listed PCI ID, whether or not it reports a problem; the status query only decides
        /// whether the device is skipped.
        /// </summary>
        private static void FixNH50ADS_USB31()
        {
            Guid guid = System.Guid.Empty; // get the class guid
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                for (; ; memberIndex++)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == USB)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"PCI\VEN_10DE&DEV_1ADB"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (DeviceCurrentState != CR_SUCCESS)
                                        continue;
                                    // Both CfgMgr32 calls pass flag 0, and each result overwrites
                                    // DeviceCurrentState.
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(500);
                                    DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Searches the memory-technology and SCSI-adapter classes for either card reader ID. On
        /// the first match with a readable status, it issues three disables 100 ms apart, waits
        /// 2000 ms, then enables once.
        /// </summary>
        public static void FixNLxxRU_CardReader_DisableEnable()
        {
            Guid guid = System.Guid.Empty; // get the class guid
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                for (; ; memberIndex++)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        // A device of either class passes this test; every other class skips the
                        // property read.
                        if (data.classGuid == MTD || data.classGuid == SCSIAdapter)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"PCI\VEN_1217&DEV_8621") || sData.Contains(@"PCI\VEN_10EC&DEV_522A"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (DeviceCurrentState != CR_SUCCESS)
                                        continue;
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(2000);  // important for card reader device
                                    DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Cycles the first mouse-class device matching any of three ACPI IDs, with 1000 ms between
        /// disable and enable. Unlike the other disable/enable routines, it does not compare the
        /// status query's result before acting.
        /// </summary>
        public static void FixNHxxEREP_PS2Mouse_DisableEnable()
        {
            System.Guid guid = System.Guid.Empty; // get the class guid
            System.IntPtr info = System.IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                // The index is incremented at the end of the else branch rather than in a for
                // header; a match returns before that increment.
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == Mouse)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"ACPI\VEN_SYNA&DEV_1201") || sData.Contains(@"ACPI\VEN_ETD&DEV_0465") || sData.Contains(@"ACPI\VEN_FTE&DEV_1000"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(1000);  // important for touchpad device
                                    DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    return;
                                }
                            }
                        }
                        memberIndex++;
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }
        /// <summary>
        /// OnOff 1 enables the first USB-class device containing the listed ID, and OnOff 0
        /// disables it three times, 100 ms apart. Any other value still finds the device and
        /// returns without changing it.
        /// </summary>
        public static void V150PNxSetCCD(int OnOff)
        {
            System.Guid guid = System.Guid.Empty; // get the class guid
            System.IntPtr info = System.IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == USB)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"USB\VID_04F2&PID_B729"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (OnOff == 1)
                                    {
                                        DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    }
                                    else if (OnOff == 0)
                                    {
                                        // Flag 8 is passed here, where the disable-then-enable
                                        // routines pass 0.
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                        System.Threading.Thread.Sleep(100);
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                        System.Threading.Thread.Sleep(100);
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                    }
                                    return;
                                }
                            }
                        }
                        memberIndex++;
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Same on/off handling as V150PNxSetCCD, applied to the first software-device-class entry
        /// whose hardware IDs contain the listed ACPI ID.
        /// </summary>
        public static void V150PNxSetNPCF(int OnOff)
        {
            System.Guid guid = System.Guid.Empty; // get the class guid
            System.IntPtr info = System.IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == SoftwareDevices)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            if (sData != null)
                            {
                                if (sData.Contains(@"ACPI\VEN_NVDA&DEV_0820"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    if (OnOff == 1)
                                    {
                                        DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    }
                                    else if (OnOff == 0)
                                    {
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                        System.Threading.Thread.Sleep(100);
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                        System.Threading.Thread.Sleep(100);
                                        DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000008);
                                    }
                                    return;
                                }
                            }
                        }
                        memberIndex++;
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }

        /// <summary>
        /// Sets DWORD LFP_NitRanges_FFFF = 1 on every display-class driver subkey under
        /// CurrentControlSet whose name parses as an integer.
        /// </summary>
        public static void NP60HPHL_RemoveHDRLimit()
        {
           
            string DisplayKeyPath = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey DisplayKey = rk.OpenSubKey(DisplayKeyPath, true);
            string[] DisplaykeyNameArray = DisplayKey.GetSubKeyNames();
            foreach (string displaykeyname in DisplaykeyNameArray)
            {
                int value = 0;
                // Instance keys such as "0000" parse (to 0) and are written; "Properties" and
                // other non-numeric names fail TryParse and are skipped.
                if (int.TryParse(displaykeyname, out value))
                {
                    // Each numbered subkey is opened writable and closed right after its single
                    // write.
                    RegistryKey DisplaySubKey = DisplayKey.OpenSubKey(displaykeyname, true);
                    DisplaySubKey.SetValue("LFP_NitRanges_FFFF", 1, RegistryValueKind.DWord);
                    DisplaySubKey.Close();
                }
            }
            DisplayKey.Close();
            
        }

        /// <summary>
        /// Same walk as NP60HPHL_RemoveHDRLimit, but it goes through ControlSet001 and writes DWORD
        /// ParadeMuxEdpLinkRateDataReloadTrigger = 1.
        /// </summary>
        public static void NP60PNPHL_FixS3ResumeScreenFlicker()
        {
            string DisplayKeyPath = @"SYSTEM\ControlSet001\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
            RegistryKey DisplayKey = rk.OpenSubKey(DisplayKeyPath, true);
            string[] DisplaykeyNameArray = DisplayKey.GetSubKeyNames();
            foreach (string displaykeyname in DisplaykeyNameArray)
            {
                int value = 0;
                if (int.TryParse(displaykeyname, out value))
                {
                    RegistryKey DisplaySubKey = DisplayKey.OpenSubKey(displaykeyname, true);
                    DisplaySubKey.SetValue("ParadeMuxEdpLinkRateDataReloadTrigger", 1, RegistryValueKind.DWord);
                    DisplaySubKey.Close();
                }
            }
            DisplayKey.Close();
        }

        /// <summary>
        /// Builds a zero-filled 256-byte command with its first two bytes set to 0x18 and 0x01. It
        /// passes that command with 0x04 and a 256-byte result buffer to DCHU.SetWMIPackageEx, and
        /// does not read the result afterwards.
        /// </summary>
        private static void FixNH5xJNx_Unlock_C2()
        {
            Byte[] Command = new Byte[256];
            Byte[] Result = new Byte[256];

            Command[0] = 0x18;
            Command[1] = 0x01;
            DCHU.SetWMIPackageEx(0x04, Command, ref Result);
        }

        /// <summary>
        /// Searches the UCM class for the listed ACPI ID and cycles that device the same way as the
        /// card-reader routine: three disables 100 ms apart, a 2000 ms wait, then one enable.
        /// </summary>
        private static void FixPDxxPNx_USCI_DisableEnable()
        {
            System.Guid guid = System.Guid.Empty; // get the class guid
            System.IntPtr info = System.IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string sData = "";
                SP_DEVINFO_DATA data = new SP_DEVINFO_DATA();
                data.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(data);
                uint memberIndex = 0;
                for (; ; memberIndex++)
                {
                    SetupDiEnumDeviceInfo(info, memberIndex, out data);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                    {
                        break;
                    }
                    else
                    {
                        sData = "";
                        if (data.classGuid == UCM)
                        {
                            sData = GetStringPropertyForDevice(info, data, (uint)SPDRP.SPDRP_HARDWAREID);
                            // Shows the hardware-ID string of every UCM-class device before the
                            // match test and blocks until the dialog is closed; a null string
                            // shows an empty box.
                            MessageBox.Show(sData);
                            if (sData != null)
                            {
                                if (sData.Contains(@"ACPI\VEN_USB&DEV_C000"))
                                {
                                    int DeviceStatus = 0;
                                    int DeviceProblemNumber = 0;
                                    int DeviceCurrentState = CM_Get_DevNode_Status(ref DeviceStatus, ref DeviceProblemNumber, data.devInst, 0);

                                    // When the status cannot be read, the device is skipped and
                                    // enumeration continues with the next index.
                                    if (DeviceCurrentState != CR_SUCCESS)
                                        continue;
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(100);
                                    DeviceCurrentState = CM_Disable_DevNode(data.devInst, 0x00000000);
                                    System.Threading.Thread.Sleep(2000);
                                    DeviceCurrentState = CM_Enable_DevNode(data.devInst, 0x00000000);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch { return; }
            finally
            {
                if (info != IntPtr.Zero) SetupDiDestroyDeviceInfoList(info);
            }
        }
    }

}
