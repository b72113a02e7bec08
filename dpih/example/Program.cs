// Calls dpih as an installer would: lists the installed driver versions, uninstalls all but the
// newest, and logs and sets the registry rights of the smart-card readers.
using System;
using BRABENIA;

namespace dpih.example
{
    class Program
    {
        static int Main(string[] args)
        {
            App.Init();
            App.Log.Start();
            DriverUninstallHelper driverHelper = new DriverUninstallHelper();
            driverHelper.LogLineDelegate = Log;
            RegistryHelper registryHelper = new RegistryHelper();
            registryHelper.LogLineDelegate = Log;

            driverHelper.EnumerateDriverVersions();
            int deleted = driverHelper.UninstallAllDriver(true);
            driverHelper.EnumerateDriverVersions();

            registryHelper.LogCalaisReadersRegHiveAccessRights();
            registryHelper.SetCalaisReadersRegHiveAccessRights();

            Console.WriteLine("log: " + App.Log._logFilename);
            App.Log.Stop();
            return (deleted < 0) ? 1 : 0;
        }

        static void Log(string line)
        {
            Console.WriteLine(line);
            App.Log.Info(line);
        }
    }
}
