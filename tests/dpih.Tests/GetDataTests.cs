/*
 * Checks that DriverUninstallHelper.GetData returns either the date (false) or the version (true)
 * from a DriverVer line. Case, spaces and a trailing comment are tolerated, and parts that are
 * absent or commented out come back empty.
 */
using BRABENIA;
using Xunit;

public class GetDataTests
{
    [Theory]
    [InlineData("[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nDriverVer=05/10/2019,1.4.0.12\r\n", "05/10/2019", "1.4.0.12")]
    [InlineData("[Version]\r\ndriverver = 11/02/2021, 1.5.2.3 ; update\r\n", "11/02/2021", "1.5.2.3")]
    [InlineData("[Version]\r\nDriverVer=01/20/2020\r\n", "01/20/2020", "")]
    [InlineData("[Version]\r\n; DriverVer=01/20/2020,1.0.0.0\r\nProvider=%MFG%\r\n", "", "")]
    public void ReadsDateAndVersionOfDriverVer(string inf, string date, string version)
    {
        Assert.Equal(date, DriverUninstallHelper.GetData(inf, false));
        Assert.Equal(version, DriverUninstallHelper.GetData(inf, true));
    }
}
