/*
 * Runs the service's private Handle method by reflection, passing dictionaries parsed from JSON
 * frames, and checks the rules file named by the environment variable. Submitted jobs are polled
 * with get until their result appears. Each test takes fresh ids from Id, which records them so
 * Dispose can remove their job folders and the rules file afterwards. The three tests cover
 * applying, replacing and disabling rules; cancelling a job so that its helper keeps the old
 * rules; and the handler's replies to hello, busy, duplicate, unknown and unsupported requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The start test scans the jobs folder that these tests fill, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HandleTests : IDisposable
{
    /// <summary>
    /// Job folders are created under this path; Dispose and the cancel test build their paths from
    /// it.
    /// </summary>
    const string Jobs = "/usr/share/RegionGuardService/jobs";
    readonly RegionGuardService service = new RegionGuardService();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty rules file in the
    /// temp folder.
    /// </summary>
    readonly string rules = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n") + ".json");
    readonly List<string> ids = new List<string>();

    public HandleTests()
    {
        // The NetSecurity stand-in keeps its rules here; the helpers inherit it.
        Environment.SetEnvironmentVariable("NETSECURITY_RULES", rules);
    }

    public void Dispose()
    {
        // A folder is deleted only if it exists, because a refused submit or a failed test may
        // never create one.
        foreach (string id in ids) if (Directory.Exists(Path.Combine(Jobs, id))) Directory.Delete(Path.Combine(Jobs, id), true);
        File.Delete(rules);
    }

    string Id()
    {
        // The "n" format gives 32 lowercase hex characters, cut to 24 here to match the id shape
        // PolicyTests accepts.
        string id = Guid.NewGuid().ToString("n").Substring(0, 24);
        ids.Add(id);
        return id;
    }

    // The pipe listener, which needs Windows, hands Handle what JavaScriptSerializer made of a frame.
    Dictionary<string, object> Call(string json)
    {
        try
        {
            // Single quotes become double quotes so frames can be written inline; unwrapping
            // TargetInvocationException lets Assert.Throws see the service's own exception type
            // and message.
            return (Dictionary<string, object>)typeof(RegionGuardService).GetMethod("Handle",
                BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service,
                new object[] { new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json.Replace('\'', '"')) });
        }
        catch (TargetInvocationException error) { throw error.InnerException; }
    }

    Dictionary<string, object> Submit(string id, string action, string chunks)
    {
        // The digest is 64 'd' characters to pass the length check, and chunks are inserted as raw
        // JSON.
        return Call("{'op':'submit','id':'" + id + "','digest':'" + new string('d', 64) + "','action':'" + action +
            "','chunks':" + chunks + "}");
    }

    Dictionary<string, object> Finish(string id)
    {
        // Polls up to 600 times, 100 ms apart (about a minute), and returns the first answer whose
        // result is not null.
        for (int i = 0; i < 600; i++)
        {
            var answer = Call("{'op':'get','id':'" + id + "'}");
            if (answer["result"] != null) return answer;
            Thread.Sleep(100);
        }
        throw new TimeoutException(id);
    }

    [Fact]
    public void SubmitAppliesReplacesAndDisables()
    {
        string first = Id(), second = Id(), off = Id();
        // Two chunks give two rule pairs, named by chunk index and direction, so progress ends at
        // done 2 of total 2.
        Assert.Equal(true, Submit(first, "apply", "[['10.0.0.1','10.1.0.0/16'],['2001:db8::1-2001:db8::9']]")["ok"]);
        var answer = Finish(first);
        Assert.Equal(true, ((Dictionary<string, object>)answer["result"])["ok"]);
        var progress = (Dictionary<string, object>)answer["progress"];
        Assert.Equal(2, progress["done"]);
        Assert.Equal(2, progress["total"]);
        string text = File.ReadAllText(rules);
        foreach (string rule in new[] { "0-Inbound", "0-Outbound", "1-Inbound", "1-Outbound" })
            Assert.Contains("RegionGuard-" + first + "-" + rule, text);
        Assert.Contains("2001:db8::1-2001:db8::9", text);

        // A second apply must remove every rule that carries the first id.
        Submit(second, "apply", "[['10.2.0.0/16']]");
        Assert.Equal(true, ((Dictionary<string, object>)Finish(second)["result"])["ok"]);
        text = File.ReadAllText(rules);
        Assert.DoesNotContain(first, text);
        Assert.Contains("RegionGuard-" + second + "-0-Outbound", text);

        // Disable takes an empty chunk list and must leave no RegionGuard- rule behind.
        Submit(off, "disable", "[]");
        Assert.Equal(true, ((Dictionary<string, object>)Finish(off)["result"])["ok"]);
        Assert.DoesNotContain("RegionGuard-", File.ReadAllText(rules));
    }

    [Fact]
    public void CancelStopsTheHelperAndKeepsThePreviousRules()
    {
        string id = Id(), directory = Path.Combine(Jobs, id);
        Directory.CreateDirectory(directory);
        // The job folder is made by hand with a job.json holding only the id, so cancel and get
        // act on files alone.
        File.WriteAllText(Path.Combine(directory, "job.json"), "{\"id\":\"" + id + "\"}");
        // Cancel must write a cancel marker into the job folder, and get must then report the
        // request.
        Assert.Equal(true, Call("{'op':'cancel','id':'" + id + "'}")["cancelRequested"]);
        Assert.True(File.Exists(Path.Combine(directory, "cancel")));
        Assert.Equal(true, Call("{'op':'get','id':'" + id + "'}")["cancelRequested"]);

        // A prior rule is stored so the test can check that the cancelled helper leaves the file
        // byte for byte unchanged.
        string old = "[{\"Name\":\"RegionGuard-old-0-Inbound\",\"Group\":\"Region Guard\"}]";
        File.WriteAllText(rules, old);
        File.WriteAllText(Path.Combine(directory, "policy.json"),
            "{\"generation\":\"" + id + "\",\"digest\":\"d\",\"chunks\":[[\"10.0.0.1\"]]}");
        string result = Path.Combine(directory, "result.json");
        // The helper is started directly with the cancel file already present, so it must exit
        // nonzero and write ok false.
        var start = new ProcessStartInfo("WindowsPowerShell/v1.0/powershell.exe",
            "-NoProfile -NonInteractive -File firewall.ps1 -Action apply -InputFile " + Path.Combine(directory, "policy.json") +
            " -OutputFile " + result + " -ProgressFile " + Path.Combine(directory, "progress.json") +
            " -CancelFile " + Path.Combine(directory, "cancel")) { UseShellExecute = false };
        using (var helper = Process.Start(start))
        {
            helper.WaitForExit();
            Assert.NotEqual(0, helper.ExitCode);
        }
        Assert.Contains("\"ok\":false", File.ReadAllText(result));
        Assert.Equal(old, File.ReadAllText(rules));
    }

    [Fact]
    public void HandlerRules()
    {
        string id = Id(), other = Id();
        // While this job still runs, hello names it as active, and other submits are refused.
        Submit(id, "apply", "[['10.0.0.1']]");
        var hello = Call("{'op':'hello'}");
        Assert.Equal(1, hello["protocol"]);
        Assert.Equal("1.1.0", hello["version"]);
        Assert.Equal(id, hello["activeJob"]);
        Assert.Equal("Another Region Guard firewall job is still running.",
            Assert.Throws<InvalidOperationException>(() => Submit(other, "apply", "[['10.0.0.2']]")).Message);
        Assert.StartsWith("This job identity already exists.",
            Assert.Throws<InvalidOperationException>(() => Submit(id, "apply", "[['10.0.0.2']]")).Message);
        Finish(id);
        // The refused id never became a job, so get answers with code NOT_FOUND instead of
        // throwing.
        Assert.Equal("NOT_FOUND", Call("{'op':'get','id':'" + other + "'}")["code"]);
        Assert.Equal("Unsupported service operation.",
            Assert.Throws<ArgumentException>(() => Call("{'op':'remove','id':'" + id + "'}")).Message);
    }
}
