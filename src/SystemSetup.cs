/*
 * Builds a text summary of the machine's hardware and operating system from WMI, plus the subkey
 * names under the .NET Framework NDP registry key, and keeps it for later reads.
 * PrepareSystemSetup walks STATSDEF, queries every instance of each WMI class, and writes the
 * chosen properties as "name = value" lines under a " = Class = " heading. It then adds the NDP
 * subkey names and stores the whole text in Stats, which GetSystemSetup returns. AvailableInfo is
 * a debug-only variant that lists every property of the same classes and pauses in the debugger
 * instead of storing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Seltalia.Util.LogSystem;

#pragma warning disable 1591
namespace Com.Torbevex.Styx
{
    internal static class SystemSetup
    {
        /// <summary>
        /// Maps each WMI class name to the properties read from its instances. A name that an
        /// instance cannot supply makes GetPropertyValue throw, and the exception text is written
        /// as that property's value.
        /// </summary>
        private static Dictionary<string, List<string>> STATSDEF = new Dictionary<string, List<string>>
        {
            {
                "Win32_ComputerSystem", new List<string>
                {
                    "Manufacturer", "Model", "NumberOfLogicalProcessors", "NumberOfProcessors", "TotalPhysicalMemory"
                }
            },
            {
                "Win32_Processor", new List<string>
                {
                    "AddressWidth", "Name", "NumberOfCores"
                }
            },
            {
                "Win32_OperatingSystem", new List<string>
                {
                    "Caption", "CodeSet", "CountryCode", "Locale", "OSArchitecture", "OSLanguage",
                    "ServicePackMajorVersion", "ServicePackMinorVersion", "Version"
                }
            },
            {
                "Win32_VideoController", new List<string>
                {
                    "AdapterDACType", "AdapterRAM", "CurrentBitsPerPixel", "CurrentHorizontalResolution",
                    "CurrentRefreshRate", "CurrentVerticalResolution", "DriverDate", "DriverVersion",
                    "MaxRefreshRate", "MinRefreshRate", "Name", "VideoProcessor"
                }
            },
            {
                "Win32_NetworkAdapter", new List<string>
                {
                    "AdapterType", "MACAddress", "Name", "NetConnectionID"
                }
            },
            {
                "Win32_SoundDevice", new List<string>
                {
                    "Name"
                }
            }
        };

        /// <summary>
        /// Replaced as a whole by each completed PrepareSystemSetup run, never appended to.
        /// </summary>
        private static string Stats { get; set; }

        /// <summary>
        /// Returns null until PrepareSystemSetup has reached its final assignment at least once.
        /// </summary>
        internal static string GetSystemSetup()
        {
            return Stats;
        }

        /// <summary>
        /// Calls to this method are removed from builds compiled without the DEBUG symbol. The text
        /// it builds is only for inspection at the breakpoint and is never stored in Stats.
        /// </summary>
        [Conditional("DEBUG")]
        public static void AvailableInfo()
        {
            StringBuilder Settings = new StringBuilder();
            try
            {
                foreach (KeyValuePair<string, List<string>> stat in STATSDEF)
                {
                    try
                    {
                        // Each class section starts with a heading line such as " =
                        // Win32_SoundDevice = ".
                        Settings.Append(" = ").Append(stat.Key).Append(" = ").Append('\n');
                        using (ManagementClass mc = new ManagementClass(stat.Key))
                        using (ManagementObjectCollection moc = mc.GetInstances())
                        foreach (ManagementObject mo in moc)
                        using (mo)
                        {
                            // Unlike PrepareSystemSetup, this lists all properties of the instance
                            // rather than the STATSDEF subset, and network adapters are not
                            // filtered.
                            foreach (PropertyData d in mo.Properties)
                            {
                                string name = d.Name;
                                object value;
                                try
                                {
                                    value = mo.GetPropertyValue(name);
                                }
                                catch (ManagementException e)
                                {
                                    // A failure on one property is recorded inline, so the
                                    // remaining properties of the instance are still listed.
                                    value = "Exception: " + e.Message;
                                }
                                Settings.Append(name).Append(" = ").Append(value).Append('\n');
                            }
                            Settings.Append('\n');
                        }
                    }
                    catch (Exception exception)
                    {
                        // The message has no trailing newline, so the next class heading continues
                        // on the same line. Lines written for this class before the failure are
                        // kept.
                        Settings.Append("Exception: ").Append(exception.Message);
                    }
                }
                Debugger.Break();
            }
            catch (Exception exception)
            {
                // This is reached only if enumerating STATSDEF itself throws, since each class has
                // its own handler.
                Logging.Warn(exception, "Could not gather system info (test)");
            }
        }

        internal static void PrepareSystemSetup()
        {
            try
            {
                StringBuilder Settings = new StringBuilder();
                try
                {
                    foreach (KeyValuePair<string, List<string>> stat in STATSDEF)
                    {
                        try
                        {
                            // For example, Win32_SoundDevice with two devices yields the heading,
                            // then "Name = ..." followed by a blank line, and the same again for
                            // the second device.
                            Settings.Append(" = ").Append(stat.Key).Append(" = ").Append('\n');
                            using (ManagementClass mc = new ManagementClass(stat.Key))
                            using (ManagementObjectCollection moc = mc.GetInstances())
                            foreach (ManagementObject mo in moc)
                            using (mo)
                            {
                                bool answer;
                                if (stat.Key == "Win32_NetworkAdapter")
                                {
                                    // Only adapters whose PhysicalAdapter parses as true are
                                    // listed; a missing, null or unparsable value skips the adapter.
                                    if (!(Boolean.TryParse(Convert.ToString(mo.Properties["PhysicalAdapter"].Value), out answer) && answer))
                                        continue;
                                }
                                // Only the listed properties are written, in the order of their
                                // list.
                                foreach (string prop in stat.Value)
                                {
                                    object value;
                                    try
                                    {
                                        value = mo.GetPropertyValue(prop);
                                    }
                                    catch (ManagementException e)
                                    {
                                        value = "Exception: " + e.Message;
                                    }
                                    // A null property value appends nothing after " = ", leaving a
                                    // line such as "MACAddress = ".
                                    Settings.Append(prop).Append(" = ").Append(value).Append('\n');
                                }
                                // The blank line separates one instance from the next within a
                                // class.
                                Settings.Append('\n');
                            }
                        }
                        catch (Exception exception)
                        {
                            // Lines already written for this class stay in the text, and the
                            // message runs into the next heading.
                            Settings.Append("Exception: ").Append(exception.Message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // The text gathered so far is kept, and the CLR section is still attempted.
                    Logging.Warn(exception, "Could not gather system info");
                }
                try
                {
                    StringBuilder clrStuff = new StringBuilder();
                    // Each subkey name under NDP is listed one per line, with no newline before
                    // the first; a missing key throws and only the CLR section is dropped, while the
                    // WMI text is kept.
                    using (RegistryKey framework = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                    foreach (string s in framework.GetSubKeyNames())
                    {
                        // For example, subkeys A and B give "A\nB".
                        if (clrStuff.Length > 0)
                            clrStuff.Append('\n');
                        clrStuff.Append(s);
                    }
                    // The heading is written only after every name has been read, so a registry
                    // failure leaves no orphan heading.
                    Settings.Append(" = ").Append("CLR versions").Append(" = ").Append('\n');
                    Settings.Append(clrStuff);
                }
                catch (Exception exception)
                {
                    Logging.Error(exception, "Could not gather CLR info");
                }
                // Stats is stored even when the WMI or CLR parts failed, so it may hold a partial
                // summary. If the thread is aborted before this line, Stats keeps its previous
                // value.
                Stats = Settings.ToString();
            }
            catch (ThreadAbortException)
            {
            }
        }
    }
}
