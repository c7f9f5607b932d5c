using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

namespace CC30Workaround.Tests
{
    // Sets up and reads back the registry and the event log that test.runsettings points the tests at.
    static class TestMachine
    {
        const string Log = "OutLog";

        static TestMachine()
        {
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
            return Enumerable.Range(before, entries.Count - before).Select(index => entries[index].Message).ToList();
        }
    }
}
