/*
 * Runs the driver package helper against an inf folder that holds only generated .inf files, using
 * a pnputil.exe copied from the test output. The constructor installs that program, moves any
 * existing .inf files to a temporary folder and sends the helper's log lines into a list. Each
 * test writes packages with Inf, calls the helper and checks its count, the log and the files Left
 * returns. Dispose deletes the test packages and moves the set-aside files back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BRABENIA;
using Xunit;

// Under Mono the helper reads "\inf" and starts "\pnputil.exe" (see dpih/example/run.sh):
// each test sets aside the .inf files found there, writes its own and puts the others back after.
public class InfFolderTests : IDisposable
{
    readonly string infFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\inf";
    readonly string setAside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly List<string> log = new List<string>();
    readonly DriverUninstallHelper helper = new DriverUninstallHelper();

    public InfFolderTests()
    {
        string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnputil.exe");
        // Copies pnputil.exe to /pnputil.exe and links a file literally named \pnputil.exe to it
        // in the working directory, so both path forms reach one program.
        Process.Start(new ProcessStartInfo("/bin/sh", "-c \"install -m 755 '" + stub + "' /pnputil.exe && ln -sf /pnputil.exe '\\pnputil.exe'\"") { UseShellExecute = false }).WaitForExit();
        Directory.CreateDirectory(infFolder);
        Directory.CreateDirectory(setAside);
        foreach (string file in Directory.GetFiles(infFolder, "*.inf"))
            File.Move(file, Path.Combine(setAside, Path.GetFileName(file)));
        helper.LogLineDelegate = log.Add;
    }

    public void Dispose()
    {
        // Test packages are deleted first, so the moves back never meet a file of the same name.
        foreach (string file in Directory.GetFiles(infFolder, "*.inf"))
            File.Delete(file);
        foreach (string file in Directory.GetFiles(setAside))
            File.Move(file, Path.Combine(infFolder, Path.GetFileName(file)));
        Directory.Delete(setAside);
    }

    void Inf(string name, string driverVer, string provider = "DALTAVIK SCT")
    {
        // The provider is given as %MFG% and resolved from [Strings]; packages with another
        // provider are ignored by the helper, as dpihtest4 shows.
        File.WriteAllText(Path.Combine(infFolder, name), "[Version]\r\nClass=SmartCardReader\r\nProvider=%MFG%\r\n" + driverVer + "\r\n[Strings]\r\nMFG=\"" + provider + "\"\r\n");
    }

    string[] Left()
    {
        return Directory.GetFiles(infFolder, "*.inf").Select(Path.GetFileName).OrderBy(n => n).ToArray();
    }

    [Fact]
    public void ListsThePackagesWithDateAndVersion()
    {
        Inf("dpihtest1.inf", "DriverVer=05/10/2019,1.4.0.12");
        Inf("dpihtest2.inf", "DriverVer=03/15/2023,1.10.0.1");
        Inf("dpihtest3.inf", "");
        Inf("dpihtest4.inf", "DriverVer=07/01/2022,10.0.0.0", "Other Vendor");

        Assert.Equal(3, helper.EnumerateDriverVersions());
        Assert.Contains("dpihtest1.inf -> V. 1.4.0.12 :: 05/10/2019", log);
        Assert.Contains("dpihtest2.inf -> V. 1.10.0.1 :: 03/15/2023", log);
        Assert.Contains("dpihtest3.inf -> V. 0.0.0.0 :: ", log);
        Assert.DoesNotContain(log, l => l.StartsWith("dpihtest4.inf"));
    }

    [Fact]
    public void UninstallsAllButTheNewestThroughPnputil()
    {
        Inf("dpihtest1.inf", "DriverVer=05/10/2019,1.4.0.12");
        Inf("dpihtest2.inf", "DriverVer=11/02/2021,1.5.2.3");
        Inf("dpihtest3.inf", "DriverVer=03/15/2023,1.10.0.1");
        Inf("dpihtest4.inf", "DriverVer=07/01/2022,10.0.0.0", "Other Vendor");

        Assert.Equal(2, helper.UninstallAllDriver(true));
        Assert.Equal(new[] { "dpihtest3.inf", "dpihtest4.inf" }, Left());
        Assert.Contains(" process exit with: 0", log);
    }

    [Fact]
    public void ReportsAPackageThatPnputilCannotDeleteAsNotUninstalled()
    {
        Inf("dpihtest1.inf", "DriverVer=05/10/2019,1.4.0.12");
        DriverUninstallHelper.OemFileData package = helper.GetOemFileList()[0];
        // The package is listed before its file is deleted, so pnputil is asked to remove a
        // package that is gone.
        File.Delete(Path.Combine(infFolder, "dpihtest1.inf"));

        Assert.False(helper.UninstallOemFile(package));
        Assert.Contains(" process exit with: 2", log);
    }

    [Theory]
    [InlineData(true, new[] { "2.0.0.0", "1.9.9.9", "2.0.0.0" }, new[] { "dpihtest0.inf", "dpihtest2.inf" })]
    [InlineData(false, new[] { "2.0.0.0", "1.9.9.9" }, new string[0])]
    public void KeepLastKeepsEveryFileOfTheNewestVersionOnly(bool keepLast, string[] versions, string[] kept)
    {
        for (int i = 0; i < versions.Length; i++)
            Inf("dpihtest" + i + ".inf", "DriverVer=01/01/2020," + versions[i]);

        Assert.Equal(versions.Length - kept.Length, helper.UninstallAllDriver(keepLast));
        Assert.Equal(kept, Left());
    }
}
