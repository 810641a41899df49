/*
 * Runs the built plugin end to end under mono and checks its exit code and opening output for each
 * argument and outcome. Every test goes through Run, which sets the names and delay as environment
 * variables that the plugin's child processes inherit, then waits for the plugin to end. The
 * static fields find the repository root, stubs folder and plugin path once, before any test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_windows_dns.Tests;

// Each test starts the built plugin as a monitoring server does: mono in its own process.
public class PluginTests
{
    static readonly string Root = FindRoot();
    static readonly string Stubs = Path.Combine(Root, "stubs");
    // tests/bin/<Configuration>/net10.0/: the plugin is built in the same configuration.
    static readonly string Plugin = Path.Combine(Root, "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48", "check_windows_dns.exe");

    /// <summary>
    /// Climbs from the test output folder until a parent holds a stubs directory; if none does,
    /// Parent turns null at the filesystem root and the loop throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    static (int Code, string Output) Run(string names, string delay, params string[] args)
    {
        // Standard output is read to its end before waiting, so a full pipe cannot stall the
        // plugin while the test waits for it to exit.
        var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Plugin);
        foreach (string arg in args) info.ArgumentList.Add(arg);
        // Lets mono resolve the backslash paths used here and by the plugin, such as Stubs +
        // "\\dcdiag.exe".
        info.Environment["MONO_IOMAP"] = "all";
        info.Environment["DCDIAG_NAMES"] = names;
        info.Environment["DCDIAG_DELAY"] = delay;
        // Only the plugin's own output is read: a stand-in left asleep does not hold it open.
        using var plugin = Process.Start(info)!;
        string output = plugin.StandardOutput.ReadToEnd();
        // A plugin still running after 60 seconds fails the test instead of hanging it.
        Assert.True(plugin.WaitForExit(60000), "plugin did not end");
        return (plugin.ExitCode, output);
    }

    [Theory]
    [InlineData("version", "check_windows_dns - Version 1.5")]
    [InlineData("usage", "check_windows_dns path=<Fullpath>")]
    [InlineData("help", "     timeout  - Seconds before the plugin times out (default = 300)")]
    public void InformationArgumentsPrintTheirTextAndExitUnknown(string argument, string text)
    {
        var (code, output) = Run("localhost", "0", argument);
        // 3 is UNKNOWN; informational arguments print text and exit with it as well.
        Assert.Equal(3, code);
        Assert.Contains(text, output);
    }

    [Fact]
    public void NoErrorsFromDcdiagIsOk()
    {
        var (code, output) = Run("localhost " + Environment.MachineName, "0", "path=" + Stubs);
        Assert.Equal(0, code);
        Assert.StartsWith("OK - dcdiag found no errors in DNS config.", output);
    }

    [Fact]
    public void DcdiagErrorsAreAWarningThatNamesThem()
    {
        // The path may name the executable itself rather than its folder; only the .invalid names
        // are expected in the warning.
        var (code, output) = Run("localhost missing-one.invalid missing-two.invalid", "0", "path=" + Stubs + "\\dcdiag.exe");
        Assert.Equal(1, code);
        Assert.StartsWith("WARNING - dcdiag found errors in DNS config: ", output);
        Assert.Contains("missing-one.invalid - ", output);
        Assert.Contains("missing-two.invalid - ", output);
        Assert.DoesNotContain("localhost", output);
    }

    [Fact]
    public void SlowDcdiagEndsInTimeout()
    {
        // A 5-second delay against timeout=1 makes the plugin give up before dcdiag ends.
        var (code, output) = Run("localhost", "5", "path=" + Stubs, "timeout=1");
        Assert.Equal(3, code);
        Assert.StartsWith("UNKNOWN - Plugin terminated. Timeout achieve (1 sec)", output);
    }

    [Fact]
    public void DebugPrintsTimeoutThenDcdiagOutputThenResult()
    {
        var (code, output) = Run("missing-one.invalid", "0", "path=" + Stubs, "debug", "timeout=20");
        Assert.Equal(1, code);
        // IndexOf returns -1 on a miss, so timeout == 0 both proves the Timeout line is first and
        // that it was found.
        int timeout = output.IndexOf("Timeout: 20\n");
        int dcdiag = output.IndexOf("\nError: no DNS record found for missing-one.invalid - \n");
        int warning = output.IndexOf("\nWARNING - dcdiag found errors in DNS config: Error: no DNS record found for missing-one.invalid");
        Assert.True(timeout == 0 && dcdiag > timeout && warning > dcdiag, output);
    }

    [Fact]
    public void FolderWithoutDcdiagIsFileNotFound()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        var (code, output) = Run("localhost", "0", "path=" + folder);
        Assert.Equal(3, code);
        Assert.StartsWith("UNKNOWN - File not found (" + folder + "\\dcdiag.exe)", output);
    }

    [Fact]
    public void DcdiagThatCannotRunIsAnErrorCallingIt()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.Copy(Path.Combine(Stubs, "dcdiag.exe"), Path.Combine(folder, "dcdiag.exe"));
        // Clearing the execute bits lets the file check pass while starting it fails.
        File.SetUnixFileMode(Path.Combine(folder, "dcdiag.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        var (code, output) = Run("localhost", "0", "path=" + folder);
        Assert.Equal(3, code);
        Assert.StartsWith("UNKNOWN - Error calling dcdiag.exe ", output);
    }

    [Fact]
    public void TimeoutThatIsNotANumberIsAnInternalError()
    {
        // A non-numeric timeout is expected to surface as an internal error, not a usage message.
        var (code, output) = Run("localhost", "0", "path=" + Stubs, "timeout=abc");
        Assert.Equal(3, code);
        Assert.StartsWith("UNKNOWN - Internal Plugin Error. ", output);
    }
}
