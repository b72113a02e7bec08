/*
 * Runs WMI queries of the form "SELECT * FROM <class>" for SystemAnalyzer. On Windows they go to
 * System.Management. Where WMI is not implemented (Mono), Win32_OperatingSystem and Win32_Process
 * are read from the framework, and other classes come back empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BRABENIA
{
    /// <summary>
    /// Copies results into the local ManagementObjectCollection, ManagementObject and PropertyData
    /// types, so results from WMI and from the fallback have the same shape.
    /// </summary>
    class ManagementObjectSearcher
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used, but the fallback reads it with
        /// Substring, so it must be set before Get.
        /// </summary>
        private string _query;

        public ManagementObjectSearcher()
        {
        }

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var result = new ManagementObjectCollection();
            try
            {
                // Each WMI object's properties are copied by name and value into a local item, so
                // the result holds no System.Management objects.
                foreach (System.Management.ManagementObject mo in new System.Management.ManagementObjectSearcher(_query).Get())
                {
                    var item = new ManagementObject();
                    foreach (System.Management.PropertyData p in mo.Properties)
                        item.Properties.Add(new PropertyData(p.Name, p.Value));
                    result.Add(item);
                }
            }
            catch (NotImplementedException)
            {
                // Only NotImplementedException is caught, so other WMI errors reach the caller.
                // The class name is the text after the last space: "SELECT * FROM Win32_Process"
                // gives "Win32_Process". A query ending in a WHERE clause or naming another class
                // matches no case, and the result stays empty.
                switch (_query.Substring(_query.LastIndexOf(' ') + 1))
                {
                    case "Win32_OperatingSystem":
                        var os = new ManagementObject();
                        os.Properties.Add(new PropertyData("Caption", Environment.OSVersion.VersionString));
                        os.Properties.Add(new PropertyData("Version", Environment.OSVersion.Version.ToString()));
                        os.Properties.Add(new PropertyData("CSName", Environment.MachineName));
                        // Only these four properties are filled in, so a lookup of any other
                        // property name finds nothing.
                        os.Properties.Add(new PropertyData("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"));
                        result.Add(os);
                        break;
                    case "Win32_Process":
                        foreach (Process process in Process.GetProcesses())
                        {
                            var item = new ManagementObject();
                            // The cast to uint matches the unsigned type WMI reports for
                            // ProcessId, so code that casts Value to uint works on both paths.
                            item.Properties.Add(new PropertyData("ProcessId", (uint)process.Id));
                            item.Properties.Add(new PropertyData("Name", process.ProcessName));
                            result.Add(item);
                        }
                        break;
                }
            }
            return result;
        }
    }

    class ManagementObjectCollection : List<ManagementObject>
    {
    }

    class ManagementObject
    {
        /// <summary>
        /// A plain list, so finding a property by name means scanning it, and duplicate names are
        /// not rejected.
        /// </summary>
        public List<PropertyData> Properties = new List<PropertyData>();
    }

    class PropertyData
    {
        public string Name;
        public object Value;

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
