// Stand-in for the WinScardHelper32/64 programs that the System Analyzer extracts and runs: writes
// one "pid,process_exe" line for each running process that has the smart-card library (winscard,
// or pcsc-lite on this machine) loaded, into the data file named by the first argument.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace WinScardHelper
{
    static class Program
    {
        static int Main(string[] args)
        {
            List<string> lines = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    foreach (ProcessModule module in process.Modules)
                    {
                        string name = module.ModuleName.ToLowerInvariant();
                        if (name.StartsWith("winscard") || name.StartsWith("libpcsclite"))
                        {
                            lines.Add(string.Format("{0},{1}", process.Id, process.MainModule.FileName));
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // a process that ended or can't be read is left out
                }
            }
            File.WriteAllLines(args[0], lines);
            return 0;
        }
    }
}
