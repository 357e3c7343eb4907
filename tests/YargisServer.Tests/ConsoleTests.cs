/*
 * Exercises the server's admin and console paths in-process. Each test starts its own server
 * through TestServer.Start, sometimes joins a TCP TestClient, then changes levels, starts and ends
 * a match or runs a Lua line. It checks session state, the current GUI screen, the console text
 * that TestServer.Console captures and the protocol lines the client reads.
 */
using XEL;
using Xunit;
using Yargis;

public class ConsoleTests
{
    [Fact]
    public void ChangeLevelSelectsAKnownLevelAndFailsOnAnUnknownName()
    {
        // With BotFill null, the test expects the level messages to be the client's next lines.
        TestServer.Start("\"BotFill\":null");
        using (var client = new TestClient("alice"))
        {
            LobbyController.AdminChangeLevel("Arena");
            Assert.Equal("Arena", Global.Session.Level.DisplayName);
            // This test's settings give no rules, so the 600-second limit is expected to come from
            // the Arena level itself.
            Assert.Equal(600f, Global.Session.Rules.TimeLimitSeconds);
            // A level change sends two lines to the connected client: the selection first, then
            // the rules as JSON.
            Assert.Equal("ServerLevelSelect Arena", client.ReadLine());
            Assert.Equal("ServerLevelOptions {\"TimeLimitSeconds\":600.0}", client.ReadLine());

            // An unknown level name prints a failure to the console instead of throwing, and the
            // previous level stays loaded.
            string output = TestServer.Console(() => LobbyController.AdminChangeLevel("Nowhere"));
            Assert.Contains("FAILED TO LOAD NEW LEVEL!", output);
            Assert.Equal("Arena", Global.Session.Level.DisplayName);
        }
    }

    [Fact]
    public void AdminChangesLevelOverTheWireAfterLoggingIn()
    {
        TestServer.Start("\"BotFill\":null,\"AdminPassword\":\"secret\"");
        var changes = new System.Collections.Generic.List<string>();
        // The event collects every level change the server accepts from a client, so the list
        // shows whether the refused requests were dropped.
        Global.Network.Server.OnAdminChangeLevel += changes.Add;
        using (var client = new TestClient("alice"))
        {
            // The sequence is a request before login, a wrong password, another request, the right
            // password, then a request that should succeed; only the last should reach the event.
            client.Send("/level Arena");
            client.Send("/admin wrong");
            client.Send("/level Arena");
            client.Send("/admin secret");
            client.Send("/level Training");
            // Lines the client sent are handled only when Network.Update runs, so the wait keeps
            // pumping it until a level is loaded.
            TestServer.WaitFor(() =>
            {
                Global.Network.Update();
                return Global.Session.Level != null;
            });
            Assert.StartsWith("ServerChat You are logged in as an admin", client.ReadLine());
            Assert.Equal("Training", Global.Session.Level.DisplayName);
            Assert.Equal(new[] { "Training" }, changes);
        }
    }

    [Fact]
    public void BeginMatchAndReturnToLobbyClickTheScreensButtons()
    {
        var game = TestServer.Start("\"BotFill\":null");
        LobbyController.AdminChangeLevel("Training");

        game.Lobby.BeginMatch();
        Assert.True(Global.Session.IsActive);
        Assert.Equal("MatchScreen", Global.GUI.Screen.Name);
        Assert.Contains("FAILED TO START GAME!", TestServer.Console(game.Lobby.BeginMatch));
        Assert.Contains("FAILED TO END GAME TO RETURN TO LOBBY!", TestServer.Console(game.Lobby.ReturnToLobby));

        // A single 300-second update is expected to end the Training match, which moves the screen
        // to results so that ReturnToLobby can succeed.
        Xel.DeltaTime = 300;
        Global.Session.Update();
        Assert.Equal("ResultsScreen", Global.GUI.Screen.Name);
        game.Lobby.ReturnToLobby();
        Assert.Equal("GameSetupScreen", Global.GUI.Screen.Name);
    }

    [Fact]
    public void LuaLineRunsOnTheGameThreadWithTheGameReachable()
    {
        var game = TestServer.Start();
        // Invoke only queues the Lua line, so answer is still unset until game.Tick runs the
        // queued work; Game.GUI must be reachable from that script.
        game.Invoker.Invoke(() => Global.Lua.DoString("answer = 6 * 7; screen = Game.GUI.Screen.Name", "RemoteLuaConsole"));
        Assert.Null(Global.Lua["answer"]);
        game.Tick();
        // The Lua value comes back as an object, so it is converted to double before the
        // comparison with 42.
        Assert.Equal(42.0, System.Convert.ToDouble(Global.Lua["answer"]));
        Assert.Equal("GameSetupScreen", Global.Lua["screen"]);
    }
}
