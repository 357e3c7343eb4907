/*
 * Drives the lobby one simulated frame at a time. The Tick helper sets Xel.DeltaTime, updates the
 * session and then the lobby, and the tests check screens, player counts and the chat and protocol
 * lines the client reads. The shared Rotation JSON gives two levels, each with a 30-second limit,
 * so a match ends after one 30-second tick. Timers advance only by the seconds passed to Tick.
 * Several checks need an extra zero-second tick after a timer runs out before the next state
 * shows.
 */
using XEL;
using Xunit;
using Yargis;

public class LobbyTests
{
    private const string Rotation = "\"LevelRotation\":[{\"Level\":{\"DisplayName\":\"Arena\"},\"Rules\":{\"TimeLimitSeconds\":30}},"
        + "{\"Level\":{\"DisplayName\":\"Training\"},\"Rules\":{\"TimeLimitSeconds\":30}}]";

    /// <summary>
    /// Simulates one frame of the given length; a zero-second frame advances no timer but still
    /// lets the session and lobby act.
    /// </summary>
    private static void Tick(ServerGame game, float seconds)
    {
        Xel.DeltaTime = seconds;
        Global.Session.Update();
        game.Lobby.Tick();
    }

    private static void StartLevel(ServerGame game, string name)
    {
        // A zero-second tick lets the lobby choose the next rotation level, and the wait then
        // covers the load, which WaitFor limits to 20 seconds.
        Tick(game, 0);
        TestServer.WaitFor(() => Global.Session.Level?.DisplayName == name);
    }

    private static string Screen => Global.GUI.Screen.Name;

    [Fact]
    public void LobbyCycleRunsMatchesThroughTheRotation()
    {
        // Two bots bring the server up to PlayersToStart before any human joins.
        var game = TestServer.Start("\"BotFill\":2,\"PlayersToStart\":2,\"SetupTimeSeconds\":10,\"ResultsTimeSeconds\":8," + Rotation);
        StartLevel(game, "Arena");
        Assert.Equal(2, Global.Session.Players.Count);

        using (var client = new TestClient("alice"))
        {
            Tick(game, 0);
            // When the human joins, one bot is kicked so the count stays at 2, and then the
            // 10-second setup countdown is announced.
            Assert.StartsWith("ServerKick Bot 1", client.ReadLine());
            Assert.Equal(2, Global.Session.Players.Count);
            Assert.Equal("ServerChat The level will start in 10 seconds.", client.ReadLine());
            // Lines queue on the socket, so reading after both ticks shows only that the
            // five-second warning went out once 5 seconds remained.
            Tick(game, 5);
            Tick(game, 1);
            Assert.Equal("ServerChat The level will start in 5 seconds.", client.ReadLine());
            // After 10 seconds in total the setup screen still shows; the following zero-second
            // tick starts the match.
            Tick(game, 4);
            Assert.Equal("GameSetupScreen", Screen);
            Tick(game, 0);
            Assert.Equal("ServerStartGame Arena", client.ReadLine());
            Assert.Equal("MatchScreen", Screen);

            // One 30-second tick reaches the rotation's time limit, which ends the match.
            Tick(game, 30);
            Assert.Equal("ServerEndGame Arena", client.ReadLine());
            Assert.Equal("ResultsScreen", Screen);
            Tick(game, 0);
            Assert.Equal("ServerChat Heading back to lobby in 8 seconds.", client.ReadLine());
            Tick(game, 8);
            Tick(game, 0);
            // ServerMultiplayer is the line that marks the return to the lobby.
            Assert.Equal("ServerMultiplayer", client.ReadLine());
            Assert.Equal("GameSetupScreen", Screen);

            // The second rotation entry loads next, and ReadUntil skips any other lines, such as
            // chat, until the level selection arrives.
            StartLevel(game, "Training");
            Assert.Equal("ServerLevelSelect Training", client.ReadUntil("ServerLevelSelect"));
            // These ticks run one more full cycle: 10 seconds of setup, the start, a 30-second
            // match, 8 seconds of results and the return; the rotation then wraps to Arena.
            Tick(game, 10);
            Tick(game, 0);
            Tick(game, 30);
            Tick(game, 8);
            Tick(game, 0);
            StartLevel(game, "Arena");
        }
    }

    [Fact]
    public void MatchWaitsForEnoughPlayersAndShortSetupSkipsTheFiveSecondWarning()
    {
        // There are no bots, so only a second human meets PlayersToStart.
        var game = TestServer.Start("\"BotFill\":null,\"PlayersToStart\":2,\"SetupTimeSeconds\":5," + Rotation);
        StartLevel(game, "Arena");
        using (var alice = new TestClient("alice"))
        {
            // Three seconds with a single player must not start the match.
            Tick(game, 1);
            Tick(game, 1);
            Tick(game, 1);
            Assert.Equal("GameSetupScreen", Screen);
            using (new TestClient("bob"))
            {
                // The countdown starts only after the second client joins; with SetupTimeSeconds 5
                // its first line already says 5 seconds, and the next line is the start, with no
                // separate warning.
                Tick(game, 0);
                Assert.Equal("ServerChat The level will start in 5 seconds.", alice.ReadUntil("ServerChat"));
                Tick(game, 5);
                Tick(game, 0);
                Assert.Equal("ServerStartGame Arena", alice.ReadLine());
            }
        }
    }

    [Theory]
    [InlineData("5", "GameSetupScreen")]
    [InlineData("null", "MatchScreen")]
    public void MatchWithoutHumansIsAbortedAfterAbortTime(string abortTimeSeconds, string screenAfter)
    {
        // With no setup time, one bot and one human are enough to start the match within two
        // zero-second ticks.
        var game = TestServer.Start("\"BotFill\":1,\"PlayersToStart\":1,\"SetupTimeSeconds\":0,\"AbortTimeSeconds\":" + abortTimeSeconds + "," + Rotation);
        StartLevel(game, "Arena");
        using (new TestClient("alice"))
        {
            Tick(game, 0);
            Tick(game, 0);
            Assert.Equal("MatchScreen", Screen);
        }
        // The server notices the closed client only when Network.Update runs, so the wait pumps it
        // until no human is left.
        TestServer.WaitFor(() =>
        {
            Global.Network.Update();
            return Global.Session.Players.HumanCount == 0;
        });
        // With AbortTimeSeconds 5, the match with only bots goes back to setup after these 5
        // seconds; with null it keeps running, and IsActive follows the screen.
        Tick(game, 5);
        Tick(game, 0);
        Assert.Equal(screenAfter, Screen);
        Assert.Equal(screenAfter == "MatchScreen", Global.Session.IsActive);
    }
}
