using System;

namespace BRABENIA
{
    public partial class DriverUninstallHelper
    {
        // reads the DriverVer value of an .inf text: "DriverVer = mm/dd/yyyy,w.x.y.z"
        // version: false => date, true => version; "" if the text holds no DriverVer line
        public static string GetData(string data, bool version)
        {
            foreach (string fileLine in data.Split('\n'))
            {
                string line = fileLine.Split(';')[0].Trim();
                if (!line.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string value = line.Substring("DriverVer".Length).TrimStart();
                if (!value.StartsWith("="))
                {
                    continue;
                }
                string[] parts = value.Substring(1).Split(',');
                if (version)
                {
                    return (parts.Length > 1) ? parts[1].Trim() : "";
                }
                return parts[0].Trim();
            }
            return "";
        }
    }
}
