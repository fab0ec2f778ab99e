/*
 * Starts the service executable under mono-service against a jobs folder prepared beforehand. One
 * job has a recorded pid and start marker but no result, and the test expects an interrupted
 * result to be written for it. The other job's finished result must stay as it was. A second copy
 * of the executable beside a service.json naming an owner must exit nonzero within 30 seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class StartTests
{
    const string Jobs = "/usr/share/RegionGuardService/jobs";

    /// <summary>
    /// -d sets the folder to run from, -l gives each host its own lock file, and -n names the
    /// service.
    /// </summary>
    static Process Host(string folder)
    {
        // mono-service stands in for the service control manager: it calls Main, whose
        // ServiceBase.Run hands the service over, and then OnStart.
        return Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -d:" + folder +
            " -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") +
            " -n:RegionGuardProtection RegionGuardService.exe") { UseShellExecute = false });
    }

    [Fact]
    public void StartRecoversJobsAndRefusesBadOwner()
    {
        // Both ids are 24 hex characters and differ only in the last one.
        string dead = Path.Combine(Jobs, "0123456789abcdef01234567"), done = Path.Combine(Jobs, "0123456789abcdef01234568");
        Directory.CreateDirectory(dead);
        Directory.CreateDirectory(done);
        File.WriteAllText(Path.Combine(dead, "job.json"), "{\"id\":\"0123456789abcdef01234567\",\"pid\":2147483000,\"processStarted\":\"1\"}");
        File.WriteAllText(Path.Combine(done, "job.json"), "{\"id\":\"0123456789abcdef01234568\"}");
        File.WriteAllText(Path.Combine(done, "result.json"), "{\"ok\":true}");
        string other = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        Process host = null;
        try
        {
            host = Host(AppDomain.CurrentDomain.BaseDirectory);
            string result = Path.Combine(dead, "result.json");
            // Waits up to 200 polls of 100 ms (about 20 seconds) for the service to write the
            // result.
            for (int i = 0; i < 200 && !File.Exists(result); i++) Thread.Sleep(100);
            Assert.Contains("interrupted", File.ReadAllText(result));
            Assert.Equal("{\"ok\":true}", File.ReadAllText(Path.Combine(done, "result.json")));

            Directory.CreateDirectory(other);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RegionGuardService.exe"),
                Path.Combine(other, "RegionGuardService.exe"));
            File.WriteAllText(Path.Combine(other, "service.json"), "{\"ownerSid\":\"owner\"}");
            using (var refused = Host(other))
            {
                Assert.True(refused.WaitForExit(30000));
                Assert.NotEqual(0, refused.ExitCode);
            }
        }
        finally
        {
            // The first host keeps running, so it is killed here; the job and owner folders are
            // removed even when an assertion fails.
            if (host != null) { host.Kill(); host.Dispose(); }
            Directory.Delete(dead, true);
            Directory.Delete(done, true);
            if (Directory.Exists(other)) Directory.Delete(other, true);
        }
    }
}
