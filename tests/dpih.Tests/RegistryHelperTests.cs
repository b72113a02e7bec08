/*
 * Adds a reader subkey under the Calais Readers key, then runs RegistryHelper's logging and
 * setting of that hive's access rights. The key is removed in finally, so a failing assertion
 * leaves no reader behind. The log must name the reader and show one exception per call.
 */
using System.Collections.Generic;
using BRABENIA;
using Microsoft.Win32;
using Xunit;

public class RegistryHelperTests
{
    const string Readers = @"SOFTWARE\Microsoft\Cryptography\Calais\Readers";

    // Mono's file-based registry lists keys but has no access control lists: both calls take their error path
    [Fact]
    public void LogsTheReadersAndReportsTheRightsItCannotReadOrSet()
    {
        var log = new List<string>();
        var helper = new RegistryHelper { LogLineDelegate = log.Add };
        Registry.LocalMachine.CreateSubKey(Readers + @"\dpih test reader").Close();
        try
        {
            Assert.True(helper.LogCalaisReadersRegHiveAccessRights());
            Assert.False(helper.SetCalaisReadersRegHiveAccessRights());
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKey(Readers + @"\dpih test reader");
        }
        Assert.Contains("  - dpih test reader", log);
        Assert.Equal(2, log.FindAll(l => l.StartsWith(" exception: ")).Count);
        Assert.Contains(" success: False", log);
    }
}
