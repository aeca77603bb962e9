/*
 * Tests CSV export from a virtual-mode list, the update check against a release-info service run
 * as a separate dotnet process, and the tabs of the control gallery. The helpers pick a free
 * loopback port, start the service and wait until it accepts TCP connections. They also build a
 * small executable with a chosen assembly version, so that version comparisons measured from the
 * hosting program can be run in their own AppDomain.
 */
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using CommonUI.Components;
using CommonUI.Misc;
using CommonUI.Utility;
using Microsoft.CSharp;

namespace CommonUI.Tests;

public class UpdateAndExportTests
{
    [Fact]
    public void CsvExportWritesEveryCellQuoted()
    {
        // The grid is never shown. Its rows come only from the RetrieveVirtualItem handler, which
        // indexes rows by ItemIndex.
        var grid = new AfDataListView { View = View.Details, VirtualMode = true };
        grid.Columns.Add("Name");
        grid.Columns.Add("Note");
        string[][] rows = [["master", "system, do not drop"], ["sales", "the \"big\" one"]];
        grid.RetrieveVirtualItem += (_, e) => e.Item = new ListViewItem(rows[e.ItemIndex]);
        grid.VirtualListSize = rows.Length;
        string path = Path.Combine(Path.GetTempPath(), "commonui-export-" + Guid.NewGuid() + ".csv");
        string err = "";

        Assert.True(CsvFile.ExportToCsv(grid, path, ref err), err);
        // Every cell, headers included, is wrapped in double quotes and inner quotes are doubled.
        // The comma in the first note therefore stays inside its cell, and the big one becomes
        // "the ""big"" one".
        Assert.Equal(new[] { "\"Name\",\"Note\"", "\"master\",\"system, do not drop\"", "\"sales\",\"the \"\"big\"\" one\"" }, File.ReadAllLines(path));
        File.Delete(path);

        // Appending folders to the path of a file that was just deleted names a directory that
        // does not exist. The export returns false and leaves its reason in err.
        Assert.False(CsvFile.ExportToCsv(grid, Path.Combine(path, "missing", "x.csv"), ref err));
        Assert.NotEmpty(err);
        // A new AfDataListView is not in virtual mode, and the export refuses it with this fixed
        // message.
        Assert.False(CsvFile.ExportToCsv(new AfDataListView(), path, ref err));
        Assert.Equal("ListView must be in virtual mode.", err);
    }

    [Fact]
    public void UpdateCheckReportsTheStandInsNewestReleaseAndNothingWhenTheRequestFails()
    {
        // The private static flag in VersionChecker is set to false through reflection, so that
        // this test starts from a fresh check.
        typeof(VersionChecker).GetField("haveCheckedForVersionInfo", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        // The listener on the port from FreePort is already stopped, so the request fails. The
        // latest info is then null, and GetVersionInfo still returns a value but with a null
        // download URL.
        VersionChecker.ProductInfoUrl = $"http://127.0.0.1:{FreePort()}/api/GetReleaseInfo?productName=prinevio";
        Assert.Null(VersionChecker.GetLatestVersionInfo());
        Assert.Null(VersionChecker.GetVersionInfo("1.2.0")!.Value.directDownloadUrl);

        // The service gets a second free port. It is started with --urls on this address and a
        // releases.json seed file from the test output folder.
        string url = $"http://127.0.0.1:{FreePort()}";
        using Process api = StartCloudApi(url);
        try
        {
            VersionChecker.ProductInfoUrl = url + "/api/GetReleaseInfo?productName=prinevio";

            // The fields come from the seeded release list, and the URLs are built on the
            // service's base address, for example url + "/setup/2.0.0".
            VersionChecker.UpdateInfo latest = VersionChecker.GetLatestVersionInfo()!.Value;
            Assert.Equal("2.0.0", latest.version);
            Assert.Equal(new DateTime(2026, 9, 15), latest.releaseDate);
            Assert.Equal(url + "/setup/2.0.0", latest.directDownloadUrl);
            Assert.Equal(url + "/changes/2.0.0", latest.embeddedReleaseNotesUrl);
            // Measured from the version of the program that hosts the library: for a program at
            // 2.1.0, 2.2.0 (1) is not a major change and 3.0.0 (2) is.
            Assert.Equal(2, RunInProgram("2.1.0", "(VersionChecker.IsMajorVersionChange(\"2.2.0\") ? 1 : 0) + (VersionChecker.IsMajorVersionChange(\"3.0.0\") ? 2 : 0)"));

            VersionChecker.UpdateInfo older = VersionChecker.GetVersionInfo("1.2.0")!.Value;
            Assert.Equal((new DateTime(2026, 3, 2), url + "/notes/1.2.0"), (older.releaseDate, older.fullReleaseNotesUrl));
            // A version that is not in the seed still gets a value that carries the requested
            // version, "9.9", with a null download URL.
            Assert.Equal(("9.9", null), (VersionChecker.GetVersionInfo("9.9")!.Value.version, VersionChecker.GetVersionInfo("9.9")!.Value.directDownloadUrl));
        }
        finally
        {
            // Kill sits in finally, so the child process is ended even when an assertion above
            // fails.
            api.Kill();
        }
    }

    [Fact]
    public void GalleryOpensWithItsTabs()
    {
        using var gallery = new AfControlGallery();
        gallery.Show();
        Application.DoEvents();
        // The gallery must have exactly one TabControl with these nine titles in this order.
        // Ui.All searches every tab page recursively for the SQL text box.
        TabControl tabs = gallery.Controls.OfType<TabControl>().Single();
        Assert.Equal(new[] { "Buttons", "Text", "Inputs", "Lists and trees", "Containers", "Hosts", "Dialogs", "Empty states", "Sizing" },
            tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        Assert.Contains(Ui.All<AfSqlTextBox>(tabs), e => e.Text == "SELECT * FROM sys.databases");
        gallery.Close();
    }

    /// <summary>Builds a program of the given version whose Main returns the expression, and runs it.</summary>
    private static int RunInProgram(string version, string expression)
    {
        string exe = Path.Combine(Path.GetTempPath(), "commonui-host-" + Guid.NewGuid() + ".exe");
        // The generated program references the library's assembly and carries the given
        // AssemblyVersion, so VersionChecker measures from that version. Any build errors are
        // joined into the assertion message.
        var built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters([typeof(VersionChecker).Assembly.Location], exe) { GenerateExecutable = true },
            $"using CommonUI.Misc; [assembly: System.Reflection.AssemblyVersion(\"{version}\")] static class Program {{ static int Main() {{ return {expression}; }} }}");
        Assert.False(built.Errors.HasErrors, string.Join("; ", built.Errors.Cast<CompilerError>()));
        // A separate AppDomain based in the test folder lets the executable load the library and
        // return Main's value. The domain is then unloaded and the file deleted, even if the run
        // throws.
        AppDomain program = AppDomain.CreateDomain("program", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        try { return program.ExecuteAssembly(exe); }
        finally { AppDomain.Unload(program); File.Delete(exe); }
    }

    private static int FreePort()
    {
        // Port 0 lets the operating system choose an unused loopback port. The listener is stopped
        // at once, so the port is likely to be free but is not reserved.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the cloud API stand-in (a net10.0 program) with this test's releases.</summary>
    private static Process StartCloudApi(string url)
    {
        // The path to the service's DLL comes from the AssemblyMetadata attribute with the key
        // CloudApi on the test assembly. Single throws if that attribute is absent.
        string dll = typeof(UpdateAndExportTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CloudApi").Value!;
        string seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "releases.json");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url} --seed \"{seed}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var until = DateTime.UtcNow.AddSeconds(30);
        // Tries a TCP connect every 200 ms until one succeeds. If the process has exited, its
        // stderr and stdout go into the exception message. After 30 seconds with the process still
        // running, neither filter matches and the SocketException propagates.
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, new Uri(url).Port);
                return process;
            }
            catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited)
            {
                System.Threading.Thread.Sleep(200);
            }
            catch (SocketException) when (process.HasExited)
            {
                throw new InvalidOperationException("The cloud API stand-in stopped: " + process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd());
            }
        }
    }
}
