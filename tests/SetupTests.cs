/*
 * Tests a built Setup.exe found beside the test binaries, both by running it as a separate process
 * and by loading its Setup type through reflection. SetupTests runs the executable's self-test,
 * then a window script under xvfb-run, and takes exit code 0 as success. StandInApi starts a local
 * API process on a free port and waits until it accepts connections. ReportTests drives private
 * static Setup methods against that API in the order install, report, uninstall, report, and then
 * checks the API's record file and which receipt files remain. LastReceipt is shared static state,
 * so it must be read after each Install or Uninstall and before the next one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class SetupTests
{
    internal static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
    /// <summary>
    /// Four levels above the output folder; the tests and stubs scripts are resolved from here.
    /// </summary>
    internal static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    /// <summary>
    /// UseShellExecute is false so the file is started directly; the call blocks until exit and
    /// returns the exit code.
    /// </summary>
    internal static int Run(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void SelfTestPassesThroughTheBuiltInstaller()
    {
        // The self-test writes its JSON here, and the text must begin with passed true, not merely
        // contain it.
        var result = Path.GetTempFileName();
        Assert.Equal(0, Run("mono", "\"" + SetupExe + "\" --self-test \"" + result + "\""));
        Assert.StartsWith("{\"passed\":true", File.ReadAllText(result));
    }

    [Fact]
    public void WindowOpensWithTheStandInRevitAndKeepsItsLanguage()
    {
        // The -a option lets xvfb-run pick a free display number.
        Assert.Equal(0, Run("xvfb-run", "-a bash \"" + Path.Combine(Repository, "tests", "window.sh") + "\" \"" + SetupExe + "\""));
    }
}

/// <summary>
/// Starts the API stand-in by its own command on a free port; its host names point at this
/// machine, so reports go out as they do from the window.
/// </summary>
public sealed class StandInApi : IDisposable
{
    public readonly string Record = Path.GetTempFileName();
    public readonly string Api;
    private readonly Process process;

    public StandInApi()
    {
        // Port 0 makes the OS choose a free port, which is read back and released so the child
        // process can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Api = "https://www.selector.example:" + port + "/gp/revit/api/v1";
        process = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(SetupTests.Repository, "stubs", "api", "start.sh") + "\" --urls https://127.0.0.1:" + port + " --record \"" + Record + "\"") { UseShellExecute = false });
        // The command builds the stand-in first.
        for (var deadline = DateTime.UtcNow.AddMinutes(3); ; Thread.Sleep(500))
        {
            // Retries every 500 ms; the SocketException is rethrown once the child has exited or
            // three minutes have passed, so the constructor fails instead of hanging.
            try
            {
                using (new TcpClient("127.0.0.1", port)) return;
            }
            catch (SocketException)
            {
                if (process.HasExited || DateTime.UtcNow > deadline) throw;
            }
        }
    }

    public void Dispose()
    {
        // The record file is not deleted here.
        process.Kill();
    }
}

public class ReportTests
{
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly Type Setup = Assembly.LoadFrom(SetupTests.SetupExe).GetType("Setup", true);

    private static object Call(string name, params object[] arguments)
    {
        // Looks up by name only, so an overloaded method would throw AmbiguousMatchException; the
        // null target works because the methods are static.
        return Setup.GetMethod(name, Static).Invoke(null, arguments);
    }

    private static string LastReceipt => (string)Setup.GetField("LastReceipt", Static).GetValue(null);

    private static bool SendThroughClient(string endpoint, string receipt)
    {
        Func<Assembly, bool> send = dll => (bool)dll.GetType("GPQuabenia.RevitSelector.TelemetryQueue", true).GetMethod("ReportInstallation").Invoke(null, new object[] { endpoint, receipt });
        // Instantiates WithClient<bool> and passes it a delegate that calls the client assembly's
        // ReportInstallation; the delegate's bool is returned.
        return (bool)Setup.GetMethod("WithClient", Static).MakeGenericMethod(typeof(bool)).Invoke(null, new object[] { send });
    }

    [Fact]
    public async Task InstallAndUninstallAreRecordedWithTheirHostAndOnlyAcceptedReceiptsDeleted()
    {
        using (var api = new StandInApi())
        {
            Call("OpenEmbeddedPayload");
            // A random folder keeps each run's Local and Roaming apart from real profiles.
            var profile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string local = Path.Combine(profile, "Local"), roaming = Path.Combine(profile, "Roaming");
            Call("Install", local, roaming, api.Api, true, false, null);
            // Read now, because Uninstall overwrites LastReceipt.
            var installReceipt = LastReceipt;
            await (Task)Call("ReportInstallation", api.Api);
            // The window reports an uninstall to the endpoint stored at install time.
            var stored = (string)Call("StoredApi", local, "https://elsewhere.example/gp/revit/api/v1");
            Assert.True((bool)Call("Uninstall", local, roaming, stored, true, false));
            var uninstallReceipt = LastReceipt;
            await (Task)Call("ReportInstallation", stored);

            Assert.False(File.Exists(installReceipt));
            Assert.False(File.Exists(uninstallReceipt));
            var recorded = File.ReadAllLines(api.Record);
            Assert.Equal(2, recorded.Length);
            // The line starts with host and port followed by a space, showing that the request
            // used the host name.
            Assert.StartsWith("www.selector.example:" + new Uri(api.Api).Port + " ", recorded[0]);
            Assert.Contains("\"event_type\":\"install_completed\"", recorded[0]);
            Assert.Contains("\"event_type\":\"uninstall_completed\"", recorded[1]);

            // A receipt with no event id is not a lifecycle event the API takes; neither a refusal
            // nor an unreachable API deletes the receipt.
            var refused = Path.Combine(profile, "refused.json");
            File.WriteAllText(refused, "{\"client_version\":\"1.8.0\",\"installed_at\":\"" + DateTime.UtcNow.ToString("o") + "\",\"revit_versions\":[2025]}");
            Assert.False(SendThroughClient(api.Api, refused));
            // The count stays at two, so the refused receipt was not recorded.
            Assert.Equal(2, File.ReadAllLines(api.Record).Length);
            Setup.GetField("LastReceipt", Static).SetValue(null, refused);
            // Port 1 on the same host makes the API unreachable; the receipt must survive.
            await (Task)Call("ReportInstallation", new UriBuilder(api.Api) { Port = 1 }.Uri.ToString().TrimEnd('/'));
            Assert.True(File.Exists(refused));
        }
    }
}
