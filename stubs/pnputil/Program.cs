// Stands in for Windows' pnputil.exe: "/delete-driver <oemN.inf> [/uninstall] [/force]" deletes that .inf from the Windows inf folder.
using System;
using System.IO;

namespace pnputil
{
    class Program
    {
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_INVALID_PARAMETER = 87;

        static int Main(string[] args)
        {
            Console.WriteLine("PnP utility (stand-in)");
            Console.WriteLine();
            if (args.Length < 2 || !args[0].Equals("/delete-driver", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Usage: pnputil /delete-driver <oem#.inf> [/uninstall] [/force]");
                return ERROR_INVALID_PARAMETER;
            }
            // the inf folder as the caller finds it; the driver package by its published name only
            string infFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\inf";
            string fileName = args[1];
            string filePath = infFolder + @"\" + fileName;
            if (!File.Exists(filePath))
            {
                Console.WriteLine("Failed to delete driver package: The system cannot find the file specified.");
                return ERROR_FILE_NOT_FOUND;
            }
            File.Delete(filePath);
            Console.WriteLine("Driver package deleted successfully: " + fileName);
            return 0;
        }
    }
}
