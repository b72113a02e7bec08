using BRABENIA;
using Xunit;

public class BrabeniaLoggerTests
{
    // the counters count the calls, so the logger need not be started
    [Fact]
    public void GetMessageCountCountsTheLevelsUpToTheGivenOne()
    {
        var logger = new BrabeniaLogger("", 0, (uint)BrabeniaLogger.Level.All);
        logger.Debug("d");
        logger.Warning("w");
        logger.Error("e");
        logger.Fatal("f");
        Assert.Equal(2u, logger.GetMessageCount((uint)BrabeniaLogger.Level.Error));
        Assert.Equal(4u, logger.GetMessageCount((uint)BrabeniaLogger.Level.All));
    }
}
