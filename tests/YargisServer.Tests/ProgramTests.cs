/*
 * Runs the built server executable as a child process under mono and checks its exit code and
 * standard output for the help and service commands. It also parses GameArguments directly. Each
 * child's event log is sent through MONO_EVENTLOG_TYPE to an EventLog folder in the test folder,
 * so entries that a service writes can be read back as files. The service test depends on install
 * state that persists from one run to the next, so its steps stay in order: install, a second
 * install that fails, uninstall, then a second uninstall that fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// This is the test output folder, which holds YargisServer.exe and is where relative paths for
    /// the child processes resolve.
    /// </summary>
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    private static Process Mono(string arguments)
    {
        // Standard output is redirected so that Run can read it, and the working directory makes
        // relative names such as service.json resolve in the test folder.
        var info = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Folder };
        // Mono's local event log type keeps entries as files under the given folder instead of a
        // system log.
        info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Folder, "EventLog");
        return Process.Start(info);
    }

    private static string Run(string arguments, int exitCode)
    {
        using (Process process = Mono("YargisServer.exe " + arguments))
        {
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child while the test waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(exitCode, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void HelpPrintsTheBannerAndTerms()
    {
        string output = Run("-help", 0);
        Assert.StartsWith("YargisServer 1.0.1 Beta", output);
        Assert.Contains("Version: 1.0.1" + Environment.NewLine, output);
        Assert.Contains("The sole purpose of the source code is to play the game of Yargis", output);
    }

    [Fact]
    public void ArgumentsReadEachFlagAndTheConfigFile()
    {
        // -H counts as the help flag, and -config takes the next argument as the settings file.
        var all = new GameArguments(new[] { "-H", "-dedicated", "-headless", "-nomusic", "-nosound", "-profile", "-fullscreen", "-benchmark", "-config", "my.json" });
        Assert.True(all.IsHelpRequested() && all.IsDedicated() && all.IsHeadless() && all.IsNoMusic() && all.IsNoSound()
            && all.IsProfile() && all.IsFullscreen() && all.IsBenchmark());
        Assert.Equal("my.json", all.GetConfigFile());

        // -config with no value after it falls back to ServerSettings.json and turns on none of
        // the flags.
        var none = new GameArguments(new[] { "-config" });
        Assert.False(none.IsHelpRequested() || none.IsDedicated() || none.IsHeadless() || none.IsNoMusic() || none.IsNoSound()
            || none.IsProfile() || none.IsFullscreen() || none.IsBenchmark());
        Assert.Equal("ServerSettings.json", none.GetConfigFile());
    }

    [Fact]
    public void HeadlessInstallsTheServiceAndNosoundRemovesIt()
    {
        // Installing the service writes this record file, which lets the test check the command
        // line and the failure action.
        string record = Path.Combine(Folder, "Services", "YargisServer.service");
        // -headless with -nomusic installs the service with RebootOnFail; -headless alone, run
        // later, gives CrashOnFail.
        Assert.Contains("Installing service... Done.", Run("-headless -nomusic", 0));
        Assert.True(YargisServer.ServiceUtils.IsInstalled());
        Assert.Contains("CommandLine=\"" + Path.Combine(Folder, "YargisServer.exe") + "\"", File.ReadAllText(record));
        Assert.Contains("FailAction=RebootOnFail", File.ReadAllText(record));
        // A second install while the service is installed must fail with exit code 1; the same
        // holds for uninstall once it is removed.
        Assert.Contains("Failed.", Run("-headless", 1));

        Assert.Contains("Uninstalling service... Done.", Run("-nosound", 0));
        Assert.False(YargisServer.ServiceUtils.IsInstalled());
        Assert.Contains("Failed.", Run("-nosound", 1));

        Run("-headless", 0);
        Assert.Contains("FailAction=CrashOnFail", File.ReadAllText(record));
        // The final uninstall leaves the machine without the service for later runs.
        Assert.True(YargisServer.ServiceUtils.Uninstall());
    }

    [Fact]
    public void DedicatedRunsUnderMonoServiceWithItsConfigFile()
    {
        // mono-service.exe is copied from a fixed mono install path into the test folder so that
        // it runs beside YargisServer.exe.
        File.Copy("/usr/lib/mono/4.5/mono-service.exe", Path.Combine(Folder, "mono-service.exe"), true);
        int port = TestServer.FreePort();
        string config = Path.Combine(Folder, "service.json");
        // The config fixes the listening port so the test knows where to connect, and it turns off
        // metaserver registration.
        File.WriteAllText(config, "{\"ServerIP\":\"127.0.0.1\",\"TCPPort\":" + port + ",\"MetaserverEnabled\":false}");
        string lockFile = Path.Combine(Folder, "service.lock");
        // Deleting any earlier lock file means the PID read later belongs to this service.
        File.Delete(lockFile);

        using (Process service = Mono("mono-service.exe -l:" + lockFile + " YargisServer.exe -dedicated -config " + config))
        {
            var client = new TcpClient();
            // Connecting is retried until the service listens; each refused attempt throws
            // SocketException, which the loop ignores.
            TestServer.WaitFor(() =>
            {
                try { client.Connect("127.0.0.1", port); } catch (SocketException) { }
                return client.Connected;
            });
            client.Close();
            string eventLog = Path.Combine(Folder, "EventLog", "Application");
            // The service writes to the event log folder rather than to the test, so the log files
            // are searched for proof that service.json was used.
            TestServer.WaitFor(() => Directory.Exists(eventLog)
                && Array.Exists(Directory.GetFiles(eventLog), f => File.ReadAllText(f).Contains("Using settings from file: service.json")));

            // kill sends its default SIGTERM to the PID that mono-service wrote to the lock file,
            // and the service must then exit within 20 seconds.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(service.WaitForExit(20000));
        }
    }
}
