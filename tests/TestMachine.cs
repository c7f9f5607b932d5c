using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace CC30Workaround.Tests
{
    // Sets up and reads back the registry, the event log and the devices file that test.runsettings points the
    // tests at.
    static class TestMachine
    {
        const string Log = "OutLog";
        /// <summary>
        /// CC30_DEVICES must be set. If it is not, CreateDirectory(null) throws, the static
        /// constructor fails, and every use of TestMachine throws TypeInitializationException.
        /// </summary>
        static readonly string DevicesFile = Environment.GetEnvironmentVariable("CC30_DEVICES");

        static TestMachine()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DevicesFile));
            // This matches the source and log that DCHU's outlog writes to.
            if (!EventLog.SourceExists("PowerBIOSServer_Out"))
                EventLog.CreateEventSource("PowerBIOSServer_Out", Log);
        }

        // A key of HKEY_LOCAL_MACHINE made anew, holding the given values.
        public static RegistryKey NewKey(string path, params (string Name, object Value)[] values)
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
            RegistryKey key = Registry.LocalMachine.CreateSubKey(path);
            foreach (var value in values)
                key.SetValue(value.Name, value.Value);
            return key;
        }

        public static object Value(string path, string name)
        {
            // Gives null when the value is absent. If the key itself is missing, key is null and
            // GetValue throws NullReferenceException.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                return key.GetValue(name);
        }

        // Runs the action and gives back the messages it wrote to the event log. Only those entries are read: Mono
        // cannot read back fh's entries, which hold the NULs of a hardware ID.
        public static List<string> Logged(Action action)
        {
            int before = new EventLog(Log).Entries.Count;
            action();
            EventLogEntryCollection entries = new EventLog(Log).Entries;
            // Entries are only ever appended, so the new ones are those from index before onward.
            // For example, 5 entries before and 7 after gives entries 5 and 6.
            return Enumerable.Range(before, entries.Count - before).Select(index => entries[index].Message).ToList();
        }

        // Runs the function on a devices file of these lines ("{class guid} flags problem hardware-id"), and gives
        // back each device's flags and problem afterwards, by hardware ID.
        public static Dictionary<string, string> RunOnDevices(string function, params string[] devices)
        {
            File.WriteAllLines(DevicesFile, devices);
            Program.ExecWorkaround(function);
            return Parse(File.ReadAllLines(DevicesFile));
        }

        public static Dictionary<string, string> Parse(IEnumerable<string> devices)
        {
            // Fields are split on single spaces, so hardware IDs must not contain spaces. Each
            // hardware ID must be unique, or ToDictionary throws ArgumentException.
            return devices.Select(line => line.Split(' ')).ToDictionary(fields => fields[3], fields => fields[1] + " " + fields[2]);
        }
    }
}
