/*
 * Checks that PLogs appends one line per call, as "source  LEVEL  text", to a log file named by
 * today's date.
 */
using System;
using System.IO;
using System.Linq;
using M2Mqtt;
using Xunit;

public class PLogsTests
{
    [Fact]
    public void EachLevelAppendsItsLineToTodaysFile()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "logs");
        // Removing the logs folder first makes the file hold just this test's three lines, in call
        // order.
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
        PLogs.Info("Client", "connected");
        PLogs.Warn("Client", "slow");
        PLogs.Error("Client", "lost");
        string path = Path.Combine(dir, "错误日志_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        Assert.Equal(new[] { "Client  INFO  connected", "Client  WARN  slow", "Client  ERROR  lost" }, File.ReadAllLines(path));
    }
}
