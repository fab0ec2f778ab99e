/*
 * Runs firewall jobs through a PowerShell helper on behalf of callers who send JSON requests over
 * a local named pipe, and the same executable doubles as the pipe client. In client mode, JSON is
 * read from stdin, the pipe server is checked to be the running service's process, and one
 * length-prefixed frame is exchanged. The service's Listen loop accepts one connection at a time,
 * authorizes the caller and passes the request to Handle under a lock. Handle validates the
 * request, creates a per-job directory and starts the helper. The service and helper share state
 * only through files in that directory, so OnStart and Reconcile can recover jobs after a restart
 * or a crash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class RegionGuardService : ServiceBase
{
    const string NameId = "RegionGuardProtection", PipeId = "RegionGuard.Protection.v1";
    /// <summary>
    /// 8388608 is 8 × 1024 × 1024, and it caps the serializer's JSON length, frame sizes in both
    /// directions and the client's stdin size.
    /// </summary>
    const int Limit = 8388608;
    readonly object gate = new object();
    readonly string root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RegionGuardService");
    /// <summary>
    /// owner is the SID string from service.json, and active is the id of the job whose helper is
    /// believed to be running, or null when there is none.
    /// </summary>
    string owner, active;
    volatile bool stopping;
    Thread listener;
    /// <summary>
    /// Holds the pipe that is currently waiting, so OnStop can dispose it and unblock
    /// WaitForConnection.
    /// </summary>
    NamedPipeServerStream waiting;

    static JavaScriptSerializer Json()
    {
        return new JavaScriptSerializer { MaxJsonLength = Limit, RecursionLimit = 24 };
    }

    static Dictionary<string, object> Obj(params object[] values)
    {
        var result = new Dictionary<string, object>();
        // Arguments are read as alternating key and value, e.g. Obj("ok", true) gives {ok: true};
        // an odd count throws on values[i + 1].
        for (int i = 0; i < values.Length; i += 2) result.Add((string)values[i], values[i + 1]);
        return result;
    }

    static string Text(Dictionary<string, object> value, string key)
    {
        object item;
        // A missing key and a non-string value both give null.
        return value.TryGetValue(key, out item) ? item as string : null;
    }

    static Dictionary<string, object> Read(string path)
    {
        // Only a missing file or folder maps to null; malformed JSON and other IO errors propagate
        // to the caller.
        try { return Json().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    static void Save(string path, object value)
    {
        // Writing to a .tmp file and then swapping it in means a reader never sees a half-written
        // file.
        File.WriteAllText(path + ".tmp", Json().Serialize(value), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
        else File.Move(path + ".tmp", path);
    }

    public RegionGuardService()
    {
        ServiceName = NameId;
        CanStop = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        // A missing service.json makes Read return null, and Text then throws, so the service
        // fails to start.
        owner = Text(Read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.json")), "ownerSid");
        // Parsing the SID here makes a null or malformed ownerSid stop startup, instead of failing
        // later when Security builds the pipe ACL.
        new SecurityIdentifier(owner);
        Directory.CreateDirectory(Path.Combine(root, "jobs"));
        stopping = false;
        // Each unfinished job either has a live helper and becomes active, which ends the scan, or
        // is marked as interrupted.
        foreach (string job in Directory.GetDirectories(Path.Combine(root, "jobs")))
        {
            if (File.Exists(Path.Combine(job, "result.json"))) continue;
            Dictionary<string, object> pending = Read(Path.Combine(job, "job.json"));
            if (pending == null) continue;
            if (HelperAlive(job, pending)) { active = Text(pending, "id"); break; }
            // As in Reconcile, a result that the helper wrote since the check above is kept.
            if (File.Exists(Path.Combine(job, "result.json"))) continue;
            Save(Path.Combine(job, "result.json"), Obj("ok", false,
                "error", "The previous service job was interrupted. Check the firewall state."));
        }
        // A background thread does not keep the process alive after the service stops.
        listener = new Thread(Listen) { IsBackground = true };
        listener.Start();
    }

    protected override void OnStop()
    {
        stopping = true;
        // Disposing the waiting pipe makes WaitForConnection throw, so Listen can see stopping;
        // Join waits up to 1.5 s.
        if (waiting != null) waiting.Dispose();
        if (listener != null) listener.Join(1500);
    }

    PipeSecurity Security()
    {
        var security = new PipeSecurity();
        // The ACL is protected and inherits nothing, so only the rules below apply, and the
        // NetworkSid deny keeps remote clients out.
        security.SetAccessRuleProtection(true, false);
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var user = new SecurityIdentifier(owner);
        security.AddAccessRule(new PipeAccessRule(network,
            PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(system,
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(admins,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(user,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return security;
    }

    void Listen()
    {
        // Any failure in an iteration, such as a client disconnect, the timeout disposing the pipe
        // or a bad frame, is swallowed and the loop makes a new pipe after a short pause.
        while (!stopping)
        {
            try
            {
                // With maxNumberOfServerInstances set to 1, only one client is served at a time.
                using (var pipe = new NamedPipeServerStream(PipeId, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, Security()))
                {
                    waiting = pipe;
                    pipe.WaitForConnection();
                    // After 10 s the timer disposes the pipe, so a stalled read or write throws
                    // and the loop moves on.
                    var timer = new Timer(_ => pipe.Dispose(), null, 10000, Timeout.Infinite);
                    try
                    {
                        // This parse is outside the inner try, so a malformed request ends the
                        // connection without a reply.
                        var request = Json().Deserialize<Dictionary<string, object>>(
                            ReadFrame(pipe));
                        bool authorized = false;
                        // While impersonating, GetCurrent returns the caller's token, which the
                        // client's Identification level makes available; the owner SID, SYSTEM or
                        // an administrator is accepted.
                        pipe.RunAsClient(delegate {
                            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                                authorized = identity.User.Value == owner || identity.IsSystem ||
                                    new WindowsPrincipal(identity).IsInRole(
                                        WindowsBuiltInRole.Administrator);
                        });
                        object response;
                        try
                        {
                            if (!authorized) throw new UnauthorizedAccessException(
                                "This Windows account is not authorized to manage Region Guard.");
                            // Errors from Handle, including the authorization error, become an
                            // {ok: false, error} reply instead of a dropped connection.
                            lock (gate) response = Handle(request);
                        }
                        catch (Exception error) { response = Obj("ok", false, "error", error.Message); }
                        WriteFrame(pipe, Json().Serialize(response));
                    }
                    finally { timer.Dispose(); }
                }
            }
            catch (Exception) { if (!stopping) Thread.Sleep(100); }
        }
    }

    string JobDirectory(string id)
    {
        // Exactly 24 lowercase hex characters with \A and \z anchors, so the id cannot carry
        // separators, dots or a trailing newline out of the jobs folder.
        if (id == null || !Regex.IsMatch(id, "\\A[a-f0-9]{24}\\z"))
            throw new ArgumentException("Invalid job identity.");
        return Path.Combine(root, "jobs", id);
    }

    static bool HelperAlive(string directory, Dictionary<string, object> job)
    {
        if (File.Exists(Path.Combine(directory, "result.json"))) return false;
        object value, started;
        // pid and processStarted are added only after launch, so a job.json saved before the
        // helper started counts as dead.
        if (!job.TryGetValue("pid", out value) || !job.TryGetValue("processStarted", out started)) return false;
        try
        {
            // Comparing the start time in UTC ticks keeps a reused PID from passing for the
            // helper; a vanished process throws and reads as dead.
            using (var process = Process.GetProcessById(Convert.ToInt32(value)))
                return !process.HasExited && process.StartTime.ToUniversalTime().Ticks.ToString()
                    == Convert.ToString(started);
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Clears active once the job has a result, and writes a failure result when the helper died
    /// without one.
    /// </summary>
    void Reconcile()
    {
        if (active == null) return;
        string directory = JobDirectory(active);
        if (File.Exists(Path.Combine(directory, "result.json"))) { active = null; return; }
        var job = Read(Path.Combine(directory, "job.json"));
        if (job != null && !HelperAlive(directory, job))
        {
            // HelperAlive is also false once result.json exists, and the helper may have written
            // it since the check above, so that result is kept.
            if (!File.Exists(Path.Combine(directory, "result.json")))
                Save(Path.Combine(directory, "result.json"), Obj("ok", false,
                    "error", "The firewall helper exited unexpectedly. Check the firewall state."));
            active = null;
        }
    }

    object Handle(Dictionary<string, object> request)
    {
        // Reconciling first means hello and the active-job check in submit see the helper's
        // current state.
        Reconcile();
        string op = Text(request, "op");
        if (op == "hello") return Obj("ok", true, "protocol", 1, "version", "1.1.0", "activeJob", active);
        string id = Text(request, "id");
        // Every operation except hello needs a valid id, otherwise this throws and the caller gets
        // an error reply.
        string directory = JobDirectory(id);
        if (op == "get" || op == "cancel")
        {
            var job = Read(Path.Combine(directory, "job.json"));
            if (job == null) return Obj("ok", false, "code", "NOT_FOUND",
                "error", "The service job was not found.");
            // Cancel only drops the marker file passed to the helper as -CancelFile; the service
            // does not stop the process itself.
            if (op == "cancel") File.WriteAllText(Path.Combine(directory, "cancel"), "cancel");
            // result and progress are null until the helper writes those files.
            return Obj("ok", true, "job", job,
                "result", Read(Path.Combine(directory, "result.json")),
                "progress", Read(Path.Combine(directory, "progress.json")),
                "cancelRequested", File.Exists(Path.Combine(directory, "cancel")));
        }
        if (op != "submit") throw new ArgumentException("Unsupported service operation.");
        // Validation comes before any file is created, so a rejected submit leaves nothing on
        // disk.
        object policy = ValidatePolicyRequest(request);
        // An existing directory blocks reuse of an id even after its job has finished.
        if (Directory.Exists(directory))
            throw new InvalidOperationException("This job identity already exists. Query its result instead of submitting again.");
        if (active != null) throw new InvalidOperationException("Another Region Guard firewall job is still running.");
        Directory.CreateDirectory(directory);
        Save(Path.Combine(directory, "policy.json"), policy);
        string helper = Path.Combine(directory, "engine.ps1");
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firewall.ps1"), helper);
        string action = Text(request, "action");
        // job.json is saved before launch and saved again with the process details afterwards.
        var submitted = Obj("id", id, "action", action, "startedAt", DateTime.UtcNow.ToString("o"));
        Save(Path.Combine(directory, "job.json"), submitted);
        try
        {
            // Every path and the action go in as single-quoted PowerShell literals, and exit
            // $LASTEXITCODE passes the script's exit code out of powershell.exe.
            string command = "& " + Quote(helper) + " -Action " + Quote(action) +
                " -InputFile " + Quote(Path.Combine(directory, "policy.json")) +
                " -OutputFile " + Quote(Path.Combine(directory, "result.json")) +
                " -ProgressFile " + Quote(Path.Combine(directory, "progress.json")) +
                " -CancelFile " + Quote(Path.Combine(directory, "cancel")) + "; exit $LASTEXITCODE";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // no command-line quoting is needed.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory };
            using (var process = Process.Start(start))
            {
                // These are the values HelperAlive later checks against the live process.
                submitted["pid"] = process.Id;
                submitted["processStarted"] = process.StartTime.ToUniversalTime().Ticks.ToString();
                Save(Path.Combine(directory, "job.json"), submitted);
            }
            // active is set only after the helper has started and its details are saved.
            active = id;
            return Obj("ok", true, "job", submitted);
        }
        catch (Exception error)
        {
            // A failed launch leaves a result.json, so the job reads as finished with an error,
            // and the rethrow turns it into the error reply.
            Save(Path.Combine(directory, "result.json"), Obj("ok", false, "error", error.Message));
            throw;
        }
    }

    static string Quote(string value)
    {
        // Embedded quotes are doubled, e.g. C:\a'b becomes 'C:\a''b'.
        return "'" + value.Replace("'", "''") + "'";
    }

    public static object ValidatePolicyRequest(Dictionary<string, object> request)
    {
        string action = Text(request, "action"), id = Text(request, "id"), digest = Text(request, "digest");
        // id must be 24 and digest 64 lowercase hex characters.
        if (id == null || !Regex.IsMatch(id, "\\A[a-f0-9]{24}\\z") ||
            digest == null || !Regex.IsMatch(digest, "\\A[a-f0-9]{64}\\z"))
            throw new ArgumentException("Invalid policy identity.");
        if (action != "apply" && action != "disable") throw new ArgumentException("Invalid firewall action.");
        object value; IList chunks = request.TryGetValue("chunks", out value) ? value as IList : null;
        // apply needs 1 to 512 chunks and disable exactly 0, since && binds tighter than ||.
        if (chunks == null || chunks.Count > 512 || action == "apply" && chunks.Count == 0 ||
            action == "disable" && chunks.Count != 0) throw new ArgumentException("Invalid rule count.");
        foreach (object item in chunks)
        {
            IList addresses = item as IList;
            // Each chunk holds 1 to 256 addresses, so a policy has at most 512 × 256 = 131072
            // addresses.
            if (addresses == null || addresses.Count < 1 || addresses.Count > 256)
                throw new ArgumentException("Invalid address count.");
            foreach (object address in addresses)
            {
                string text = address as string;
                if (text == null || text.Length > 100 || !Regex.IsMatch(text,
                    "\\A[0-9a-fA-F:.]+(?:/[0-9]{1,3}|-[0-9a-fA-F:.]+)?\\z"))
                    throw new ArgumentException("Invalid network address.");
            }
        }
        // The job id is stored in the policy as its generation.
        return Obj("generation", id, "digest", digest, "chunks", chunks);
    }

    static byte[] Exact(Stream stream, int count)
    {
        var bytes = new byte[count]; int offset = 0;
        while (offset < count)
        {
            // Read may return fewer bytes than asked for, so it loops, and 0 means the peer closed
            // the pipe.
            int read = stream.Read(bytes, offset, count - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
        return bytes;
    }

    static string ReadFrame(Stream stream)
    {
        // The 4-byte length prefix uses BitConverter's byte order on both ends, and sizes below 2
        // (the length of "{}") or negative are rejected.
        int size = BitConverter.ToInt32(Exact(stream, 4), 0);
        if (size < 2 || size > Limit) throw new InvalidDataException("Request too large.");
        // throwOnInvalidBytes makes malformed UTF-8 fail rather than decode to replacement
        // characters.
        return new UTF8Encoding(false, true).GetString(Exact(stream, size));
    }

    static void WriteFrame(Stream stream, string json)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        if (bytes.Length > Limit) throw new InvalidDataException("Response too large.");
        stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(IntPtr service, int level, IntPtr buffer, int size, out int needed);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Asks the service manager for the service's process ID, with connect and query-status access
    /// only.
    /// </summary>
    static int ServicePid()
    {
        IntPtr manager = OpenSCManager(null, null, 0x0001), service = IntPtr.Zero, buffer = IntPtr.Zero;
        try
        {
            if (manager == IntPtr.Zero) throw new IOException("Cannot query Windows services.");
            service = OpenService(manager, NameId, 0x0004);
            if (service == IntPtr.Zero) throw new IOException("Region Guard service is not installed.");
            buffer = Marshal.AllocHGlobal(36);
            int needed;
            // Level 0 fills a 36-byte SERVICE_STATUS_PROCESS, where offset 4 is the current state
            // (4 means running) and offset 28 is the process ID.
            if (!QueryServiceStatusEx(service, 0, buffer, 36, out needed) ||
                Marshal.ReadInt32(buffer, 4) != 4) throw new IOException("Region Guard service is not running.");
            return Marshal.ReadInt32(buffer, 28);
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Sends stdin to the service as one request and writes the reply to stdout, returning 0 on
    /// success or 1 with an error JSON.
    /// </summary>
    static int Client()
    {
        try
        {
            var request = new StringBuilder();
            char[] buffer = new char[4096]; int read;
            while ((read = Console.In.Read(buffer, 0, buffer.Length)) > 0)
            {
                // This limit counts characters, while ReadFrame on the service side checks the
                // encoded byte size again.
                if (request.Length + read > Limit) throw new InvalidDataException("Request too large.");
                request.Append(buffer, 0, read);
            }
            int expected = ServicePid();
            using (var pipe = new NamedPipeClientStream(".", PipeId, PipeDirection.InOut,
                PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
            {
                pipe.Connect(2500);
                uint actual;
                // The pipe's server process must be the running service, so another process
                // holding the same pipe name is refused.
                if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actual) || actual != expected)
                    throw new UnauthorizedAccessException("Unexpected pipe server identity.");
                // After 15 s the pipe is disposed, so a hung exchange throws and becomes an error
                // reply.
                var timer = new Timer(_ => pipe.Dispose(), null, 15000, Timeout.Infinite);
                try { WriteFrame(pipe, request.ToString()); Console.Write(ReadFrame(pipe)); }
                finally { timer.Dispose(); }
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Write(Json().Serialize(Obj("ok", false, "error", error.Message)));
            return 1;
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--client") return Client();
        if (args.Length == 1 && args[0] == "--identity")
        {
            // Prints the caller's SID in the same string form that Listen compares with owner.
            Console.Write(WindowsIdentity.GetCurrent().User.Value); return 0;
        }
        ServiceBase.Run(new RegionGuardService());
        return 0;
    }
}
