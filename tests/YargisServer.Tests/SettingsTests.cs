/*
 * Checks how server settings are read and applied. Values given in a settings file override
 * defaults, the level rotation falls back when absent, and ApplyToServer maps options onto a
 * YargisServer. The metaserver registration, the heartbeat log and the CloudWatch metrics each
 * fire once per interval. Most tests start an in-process server through TestServer.Start. The
 * CloudWatch tests also point the AWS endpoint environment variables at a local HttpListener that
 * records request bodies, and read those bodies back to check the metric query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using XEL;
using Xunit;
using Yargis;
using Yargis.Network;
using YargisServer;

public class SettingsTests
{
    /// <summary>
    /// Flattens the rotation to level display names so tests can compare it with a plain array.
    /// </summary>
    private static string[] RotationNames(ServerGame game) => game.GetSettings().LevelRotation.Select(e => e.Level.DisplayName).ToArray();

    [Fact]
    public void PartialFileGivesItsValuesAndDefaultsForTheRest()
    {
        // SyncRate 20 is expected to give a ship sync delay of 50 ms, which is 1000 / 20.
        var game = TestServer.Start("\"ServerName\":\"Partial\",\"BotFill\":1,\"SyncRate\":20");
        ServerSettings settings = game.GetSettings();
        Assert.Equal("Partial", settings.ServerName);
        Assert.Equal(1, settings.BotFill);
        // SetupTimeSeconds is absent from the file, so the default of 20 applies, and the default
        // rotation is Training then Arena.
        Assert.Equal(20f, settings.SetupTimeSeconds);
        Assert.Equal(new[] { "Training", "Arena" }, RotationNames(game));
        Assert.Equal(TestServer.Port, Global.Settings.NetTCPPort);
        Assert.Equal(50f, Global.Network.ShipSyncDelayMs);

        new GameService(null);
        PlazSharp.DefaultNetworkSettings.ServerIP = IPAddress.Loopback;
        ServerGame missing = null;
        // missing.json does not exist, so loading prints a notice and the instance falls back to
        // defaults, whose ServerName is Unnamed.
        Assert.Contains("this instance will use default settings", TestServer.Console(() => missing = TestServer.Load("-config", "missing.json")));
        Assert.Equal("Unnamed", missing.GetSettings().ServerName);
    }

    [Fact]
    public void RotationComesFromTheFileElseTheDefaultLevelsElseTheFirstKnownLevel()
    {
        var game = TestServer.Start("\"LevelRotation\":[{\"Level\":{\"DisplayName\":\"Arena\"},\"Rules\":{\"TimeLimitSeconds\":9}}]");
        Assert.Equal(new[] { "Arena" }, RotationNames(game));
        Assert.Equal(9f, game.GetSettings().LevelRotation[0].Rules.TimeLimitSeconds);

        // A fresh temporary content root holding a single Moon level file gives a LevelCache that
        // knows only that level.
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(Path.Combine(root, "Levels"));
        File.WriteAllText(Path.Combine(root, "Levels", "Moon.level"), "{\"Rules\":{\"TimeLimitSeconds\":42}}");
        string content = Xel.Assets.Content.RootDirectory;
        Xel.Assets.Content.RootDirectory = root;
        var cache = new LevelCache();
        cache.Update();
        // The content root is restored as soon as the scan ends, so only the cache built here sees
        // the temporary folder.
        Xel.Assets.Content.RootDirectory = content;
        // Rotation entries look levels up in this static cache; the finally block clears it so
        // later tests do not inherit Moon.
        LevelRotationEntry.LevelCache = cache;
        try
        {
            // A new settings object has no rotation, so OnDeserialize falls back; with no default
            // levels in this cache it takes Moon with the rules from its file.
            var settings = new ServerSettings();
            settings.OnDeserialize();
            Assert.Equal("Moon", settings.LevelRotation.Single().Level.DisplayName);
            Assert.Equal(42f, settings.LevelRotation[0].Rules.TimeLimitSeconds);
        }
        finally
        {
            LevelRotationEntry.LevelCache = null;
        }
    }

    [Fact]
    public void ApplyToServerSetsPasswordsBansAndIdleTime()
    {
        var server = new Yargis.Network.YargisServer("s");
        // No game password leaves Password null; UseMetaserverBans gives a MetaserverBanProvider
        // holding the token; a null idle time sets no idle limit; EnableChat false limits chat to
        // admins.
        new ServerSettings { AdminPassword = "admin", UseMetaserverBans = true, MetaserverAuthToken = "token", IdleTimeSeconds = null, EnableChat = false }.ApplyToServer(server);
        Assert.Null(server.Password);
        Assert.Equal("admin", server.AdminPassword);
        Assert.Equal("token", ((MetaserverBanProvider)server.BanProvider).MetaserverAuthToken);
        Assert.Null(server.IdleTimeTicks);
        Assert.True(server.OnlyAdminsChat);

        server = new Yargis.Network.YargisServer("s");
        // BanFile gives a LocalBanProvider, and IdleTimeSeconds 60 becomes one minute in TimeSpan
        // ticks, 600,000,000.
        new ServerSettings { GamePassword = "game", BanFile = "bans.json", IdleTimeSeconds = 60 }.ApplyToServer(server);
        Assert.Equal("game", server.Password);
        Assert.Equal("bans.json", ((LocalBanProvider)server.BanProvider).BanFile);
        Assert.Equal(TimeSpan.FromMinutes(1).Ticks, server.IdleTimeTicks);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MetaserverRegistrationIsMadeWhenEnabledAndDue(bool enabled)
    {
        var game = TestServer.Start("\"MetaserverEnabled\":" + enabled.ToString().ToLower() + ",\"MetaserverRegisterFrequencySeconds\":60,\"GamePassword\":\"pw\",\"BotFill\":null");
        var log = new List<string>();
        Global.Network.Server.Log += log.Add;
        using (new TestClient("alice"))
        {
            // A second call within the 60-second frequency must not register again, so the success
            // time stays the same and at most one registration line is logged.
            game.Reporter.TryRegisterMetaserver();
            DateTime first = game.Reporter.GetLastSuccess();
            game.Reporter.TryRegisterMetaserver();
            Assert.Equal(first, game.Reporter.GetLastSuccess());
            // When enabled, the success time lies within the last minute; when disabled it stays
            // older than that.
            Assert.Equal(enabled, first > DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(enabled ? 1 : 0, log.Count(l => l.StartsWith("Metaserver registration")));
            // The log line gives the port, the player count with the single client joined, and
            // that a password is required because GamePassword is set.
            if (enabled)
                Assert.Contains("on TCP port " + TestServer.Port + ", 1/8 players, password required", log.Last());
        }
    }

    [Fact]
    public void HeartbeatIsLoggedAtItsInterval()
    {
        var game = TestServer.Start("\"HeartbeatTimeSeconds\":60,\"UseConsoleLog\":true");
        // The first tick logs the heartbeat; a second tick right after it, well inside the 60
        // seconds, must not.
        Assert.Contains("|Heartbeat] There are 4 total in-game players.", TestServer.Console(game.Tick));
        Assert.DoesNotContain("|Heartbeat]", TestServer.Console(game.Tick));
    }

    /// <summary>A loopback listener standing in for CloudWatch and the EC2 metadata service.</summary>
    private static List<string> Listen(int port)
    {
        var bodies = new List<string>();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        // Each request is answered in turn: a path ending in /token gets a token, one ending in
        // /instance-id gets an instance id, and any other path an empty body.
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                byte[] answer = System.Text.Encoding.UTF8.GetBytes(path.EndsWith("/token") ? "token" : path.EndsWith("/instance-id") ? "i-0abc" : "");
                // Only requests to the root path, the metric posts, are recorded. The body is
                // URL-decoded so tests can match plain text, and the list is locked because this
                // thread fills it.
                if (path == "/")
                    lock (bodies) bodies.Add(WebUtility.UrlDecode(new StreamReader(context.Request.InputStream).ReadToEnd()));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        });
        // The list is returned at once and fills as requests arrive.
        return bodies;
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void CloudWatchPutsPlayerCountsWithTheChosenDimensions(bool serverName, bool instanceId)
    {
        int port = TestServer.FreePort();
        List<string> bodies = Listen(port);
        // Both endpoint variables name the listener, so metric posts and instance metadata
        // requests both reach it.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:" + port + "/");
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", "http://127.0.0.1:" + port + "/");
        var game = TestServer.Start("\"CloudWatchEnabled\":true,\"ServerName\":\"Cloud\",\"BotFill\":2,\"AWSRegion\":\"us-west-2\","
            + "\"ReportServerName\":" + serverName.ToString().ToLower() + ",\"ReportEC2InstanceID\":" + instanceId.ToString().ToLower());
        // One lobby tick adds the two bots, so with one client joined the metrics read 3 players
        // and 1 human.
        game.Lobby.Tick();
        using (new TestClient("alice"))
        {
            game.CloudWatch.ReportIfDue();
            // The second call is not yet due, so exactly one body is expected.
            game.CloudWatch.ReportIfDue();
        }
        // The wait covers the request reaching the listener thread.
        TestServer.WaitFor(() => bodies.Count > 0);
        string body = bodies.Single();
        Assert.Contains("Action=PutMetricData", body);
        Assert.Contains("Namespace=Yargis", body);
        // PutMetricData takes its metrics as numbered query members, Players first and
        // HumanPlayers second.
        Assert.Contains("MetricData.member.1.MetricName=Players&MetricData.member.1.Unit=Count&MetricData.member.1.Value=3", body);
        Assert.Contains("MetricData.member.2.MetricName=HumanPlayers&MetricData.member.2.Unit=Count&MetricData.member.2.Value=1", body);
        Assert.Equal(serverName, body.Contains("Dimensions.member.1.Name=ServerName&MetricData.member.1.Dimensions.member.1.Value=Cloud"));
        // The instance-id dimension is member 2 when the server name takes member 1, and member 1
        // otherwise.
        Assert.Equal(instanceId, body.Contains(".Name=InstanceId&MetricData.member.1.Dimensions.member." + (serverName ? 2 : 1) + ".Value=i-0abc"));
    }

    [Fact]
    public void CloudWatchFailureIsLoggedAndTheServerGoesOn()
    {
        // Nothing listens on a fresh free port, so the report fails; the error must be logged, and
        // the next tick must still run without throwing.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:" + TestServer.FreePort() + "/");
        var game = TestServer.Start("\"CloudWatchEnabled\":true,\"ReportEC2InstanceID\":false,\"UseConsoleLog\":true");
        Assert.Contains("|Event:Error|CloudWatchError] CloudWatch report failed", TestServer.Console(game.Tick));
        game.Tick();
    }
}
