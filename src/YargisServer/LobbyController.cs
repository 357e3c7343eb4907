/*
 * Drives the server through a repeating match cycle as a state machine that Tick advances once per
 * frame. In Lobby it applies the next rotation level, waits for enough players, counts down the
 * setup time and starts the match. WaitingForEnd lasts until the session-end handler moves to
 * EndMenu, or until an empty server aborts back to setup. EndMenu shows results for a set time and
 * then returns to Lobby. Transitions invoke button clicks on GUI screens, and each one goes
 * through ChangeState, which resets the timer, the start flag and the message counter.
 */
using System;
using System.Linq;
using Yargis;
using XEL.GUI;
using YargisServer;

/// <summary>
/// Controls the lifecycle of a GameSession, cycling through Level Rotation.
/// </summary>
sealed class LobbyController
{
    /// <summary>
    /// Index of the next rotation entry to apply; it wraps to zero after the last entry.
    /// </summary>
    private int CurrentLevel = 0;
    private bool Started = false;
    private GameState State;
    private TimeSpan TimeInState = TimeSpan.Zero;

    /// <summary>
    /// Counts countdown announcements already sent in this state: 0 means none, 1 means the opening
    /// message, and 2 means no further message is sent.
    /// </summary>
    private int messageSent = 0; //hack...

    private static ServerGame GetGame() {
        return Global.Game as ServerGame;
    }

    public LobbyController()
    {
        Started = false;
        ChangeState(GameState.Lobby);
    }

    private GameState GetState() {
        return State;
    }

    /// <summary>
    /// Clearing Started here makes each return to Lobby apply the next rotation level on the
    /// following tick.
    /// </summary>
    private void ChangeState(GameState newState)
    {
        State = newState;
        TimeInState = TimeSpan.Zero;
        Started = false;
        messageSent = 0;
    }

    /// <summary>
    /// Bots are added only in Lobby or WaitingForEnd, filling the player list up to BotFill, but a
    /// surplus is trimmed in any state, one AI per call. With BotFill 4, two humans and three bots,
    /// the first AI found is kicked, and the next tick sees 4 players and stops. A null BotFill
    /// disables both.
    /// </summary>
    private void AssertBotCount()
    {
        int? botFill = GetGame().GetSettings().BotFill;
        if (!botFill.HasValue)
            return;

        if (GetState() == GameState.Lobby || GetState() == GameState.WaitingForEnd)
        {
            while (GetGame().Session.Players.Count < GetGame().GetSettings().BotFill.Value)
            {
                Player bot = Global.Session.Players.AddAIPlayer();
                Global.Network.Server.Broadcast(new object[]
                {
                    Yargis.Network.Command.ServerChat,
                    StringTable.LookupString(-186706899) + bot.Name
                });
            }
        }

        if (GetGame().Session.Players.Count > GetGame().GetSettings().BotFill.Value)
        {
            for (int i = 0; i < GetGame().Session.Players.Count; i++)
            {
                if (GetGame().Session.Players[i].PlayerType == PlayerType.AI)
                {
                    Global.Session.Players.KickPlayer(GetGame().Session.Players[i], StringTable.LookupString(-186706875), StringTable.LookupString(-186706857), null, true);
                    return;
                }
            }
        }
    }

    public void Tick()
    {
        AssertBotCount();
        switch (GetState())
        {
            case GameState.Lobby:
                if (!Started)
                {
                    if (GetGame().GetSettings().LevelRotation.Count == 0)
                        break;

                    // The index is copied before incrementing so the background thread applies
                    // this entry rather than the next one. With three entries and CurrentLevel 2,
                    // entry 2 is applied and CurrentLevel wraps to 0.
                    int curLevel = CurrentLevel;
                    Threads.StartThread("Start Level", true, delegate
                    {
                        ApplyLevel(GetGame().GetSettings().LevelRotation[curLevel]);
                    });
                    CurrentLevel++;
                    if (CurrentLevel == GetGame().GetSettings().LevelRotation.Count)
                        CurrentLevel = 0;
                    Started = true;
                }
                else if (Global.Session.Players.HumanCount == 0 || Global.Session.Players.Count < GetGame().GetSettings().PlayersToStart) //wait for players
                {
                    // Holding the timer at zero keeps the countdown from starting until a human is
                    // present and the player count reaches PlayersToStart.
                    TimeInState = TimeSpan.Zero;
                }
                else if (TimeInState >= TimeSpan.FromSeconds(GetGame().GetSettings().SetupTimeSeconds))//end Setup
                {
                    BeginMatch();
                }
                else //Pre-End-Setup Messages
                {
                    if (messageSent == 0)
                    {
                        Yargis.Network.TransmitNetworkGame.SendChat(
                            $"The level will start in {GetGame().GetSettings().SetupTimeSeconds} seconds.");
                        messageSent++;
                        if (GetGame().GetSettings().SetupTimeSeconds <= 5)
                            messageSent++; //HACK - don't print the 5 second warning
                    }
                    else if (messageSent == 1)
                    {
                        // Remaining time is the setup time minus the time in state; with a 30
                        // second setup this fires once TimeInState reaches 25 seconds.
                        if ((TimeSpan.FromSeconds(GetGame().GetSettings().SetupTimeSeconds) - TimeInState) <= TimeSpan.FromSeconds(5))
                        {
                            Yargis.Network.TransmitNetworkGame.SendChat("The level will start in 5 seconds.");
                            messageSent++;
                        }
                    }
                }
                break;
            case GameState.WaitingForEnd:
                // Any human presence resets the timer, so the abort countdown only measures time
                // with no humans.
                if (Global.Session.Players.HumanCount != 0)
                {
                    TimeInState = TimeSpan.Zero;
                }
                else if (GetGame().GetSettings().AbortTimeSeconds != null &&
                        GetGame().GetSettings().AbortTimeSeconds > 0f)
                {
                    // Aborting needs a positive AbortTimeSeconds; null or zero keeps an empty
                    // match running until the session ends.
                    if (TimeInState >= TimeSpan.FromSeconds(GetGame().GetSettings().AbortTimeSeconds.Value))
                    {
                        ReturnToSetup();
                    }
                }
                break;
            case GameState.EndMenu:
                // Results end early when every human has left.
                if (Global.Session.Players.HumanCount == 0 ||
                    TimeInState >= TimeSpan.FromSeconds(GetGame().GetSettings().ResultsTimeSeconds))
                {
                    ReturnToLobby();
                }
                else if(messageSent == 0)
                {
                    Yargis.Network.TransmitNetworkGame.SendChat(
                        $"Heading back to lobby in {GetGame().GetSettings().ResultsTimeSeconds} seconds.");
                    messageSent++;
                    if (GetGame().GetSettings().ResultsTimeSeconds <= 5)
                        messageSent++; //HACK - don't print the 5 second warning
                }
                else if (messageSent == 1)
                {
                    if ((TimeSpan.FromSeconds(GetGame().GetSettings().ResultsTimeSeconds) - TimeInState) <= TimeSpan.FromSeconds(5))
                    {
                        Yargis.Network.TransmitNetworkGame.SendChat(
                            $"Heading back to lobby in 5 seconds.");
                        messageSent++;
                    }
                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // This runs after the switch, so even a tick that changed state adds its delta to the new
        // state's freshly zeroed timer.
        TimeInState += TimeSpan.FromSeconds(XEL.Xel.DeltaTime);
    }

    internal static void AdminChangeLevel(string name) {
        ApplyLevel(LevelRotationEntry.FromLevelName(name));
    }

    /// <summary>
    /// Finds the level list item whose display name matches the entry and passes it through the
    /// client receive path as a serialized ServerLevelSelect command. It then applies the entry's
    /// rules locally and broadcasts them. No match changes nothing, and any exception is printed
    /// and swallowed.
    /// </summary>
    internal static void ApplyLevel(LevelRotationEntry entry) {
        try {
            //HACK - this is lazy
            for (int i = 0; i < Global.Game.MultiplayerLevelList.Levels.Count; i++)
            {
                var levelItem = Global.Game.MultiplayerLevelList.Levels[i];
                if (levelItem.DisplayName == entry.Level.DisplayName)
                {
                    Yargis.Network.ReceiveNetworkGame.ReceiveLevelSelect(new[]
                    {
                        Yargis.Network.Command.ServerLevelSelect.ToString(),
                        PlazSharp.Serialization.JSON.Serialize(levelItem, false)
                    });
                    Yargis.Network.ReceiveNetworkGame.ReceiveLevelOptionsReal(entry.Rules);
                    Yargis.Network.TransmitNetworkGame.SendLevelOptions(entry.Rules);
                    break;
                }
            }
        } catch {
            Console.WriteLine("FAILED TO LOAD NEW LEVEL!");
        }
    }

    internal void ReturnToLobby() {
        try
        {
            // Ends the results screen by invoking OnClick on the control in the accept button
            // group, as if it had been pressed; the state still returns to Lobby if this fails.
            var go = XEL.GUI.ControlSelector.Parse("ROOT1->SCREEN:GROUP(" + XEL.GUI.Controls.Button.ACCEPT_BUTTON_GROUP + ")").Get(Global.GUI.Screen);
            go.Events.Invoke("OnClick", go);
        }
        catch
        {
            Console.WriteLine("FAILED TO END GAME TO RETURN TO LOBBY!");
        }
        ChangeState(GameState.Lobby);
    }

    internal void BeginMatch() {
        try
        {
            // Presses the multiplayer start button on the setup screen to launch the match.
            var select = ControlSelector.Parse("ROOT1->SCREEN:NAME(GameSetupScreen)->CONTROLLIST:NAME(GameSetupScreenContent)->MPSTART:NAME(MPStart)");
            Control go = select.Get(Global.GUI.Screen);
            go.Events.Invoke("OnClick", go);
            // This handler is the only path from WaitingForEnd to EndMenu; it is registered before
            // the state is set to WaitingForEnd below.
            Global.Session.OnSessionEnd += delegate
            {
                ChangeState(GameState.EndMenu);
            };
        }
        catch
        {
            Console.WriteLine("FAILED TO START GAME!");
        }

        ChangeState(GameState.WaitingForEnd);
    }

    internal void ReturnToSetup() {
        try
        {
            // Deactivates the session, replaces the screen with a fresh setup screen and notifies
            // clients, then re-enters Lobby so the next rotation level is applied.
            Global.Session.IsActive = false;
            Global.GUI.Screen = new Yargis.GUI.Screens.GameSetupScreen(false);
            Yargis.Network.TransmitNetworkGame.SendMultiplayer();
        }
        catch
        {
            Console.WriteLine("FAILED TO ABORT GAME!");
        }
        ChangeState(GameState.Lobby);
    }
}
