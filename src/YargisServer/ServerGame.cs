/*
 * Hosts the game as a server process without graphics. StartServer runs initialization and then
 * LoadContent, which builds the engine subsystems, level lists and GUI and loads server settings
 * from a JSON config file or from defaults. LoadContent also creates the lobby controller and
 * reporters, starts the network server and hooks its admin level change and log events. Each
 * Update advances the engine, network, GUI, session and mods, ticks the lobby controller, runs the
 * reporters and writes a periodic heartbeat log. Draw refuses to run.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PlazSharp;
using PlazSharp.Serialization;
using XEL;

using Yargis.Network;
using System.ServiceProcess;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;
using Yargis;
using Yargis.GUI.Screens;
using XEL.IO;
using XEL.GUI;
using XEL.Input;
using PlazSharp.Network.Server;
using YargisServer;

using Action = System.Action;

/// <summary>
/// Implements and executes the game.
/// Handles logging.
/// </summary>
sealed class ServerGame : YargisGame
{
    internal LobbyController Lobby;

    internal MetaserverRegistrar Reporter;

    internal CloudWatchReporter CloudWatch;

    private GameArguments Arguments;

    public ServerGame() : this(new string[0])
    {
    }

    /// <summary>
    /// Flags the game as having no graphics; HeartbeatLast starts at MinValue, so the first
    /// eligible update logs a heartbeat at once.
    /// </summary>
    public ServerGame(string[] consoleArguments)
        : base(new YargisArguments(consoleArguments))
    {
        Global.NoGraphics = true;
        Arguments = new GameArguments(consoleArguments);
        HeartbeatLast = DateTime.MinValue;
    }

    private ServerSettings settings;

    public ServerSettings GetSettings()
    {
        return settings;
    }

    private void SetServerSettings(ServerSettings value)
    {
        settings = value;
    }

    private TimeSpan HeartbeatTime => (DateTime.UtcNow - HeartbeatLast);

    public override bool IsActive_Real => false;

    public void StartServer()
    {
        // Setting setContentRootDir before LoadContent makes LoadContent point the asset root at
        // the Content folder beside the executable.
        try
        {
            Settings.setContentRootDir = true;
            Initialize();
            LoadContent();
        }
        catch (Exception ex)
        {
            // Any startup failure is printed, logged as an error and ends the process with exit
            // code 0.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(StringTable.LookupString(-186707395), ex.ToString());
            Console.ResetColor();
            Log(String.Format(StringTable.LookupString(-186707395), ex.ToString()), EventLogEntryType.Error, EventId.Startup);
            Environment.Exit(0);
        }
    }

    protected override void LoadContent()
    {
        Xel.Initialize(this, new FakeGraphicsManager(this), null, new AssetManager(Content));

        if (Settings.setContentRootDir)
        {
            string myPath = Application.ExecutablePath;
            // Only the first directory named Content next to the executable is used; if there is
            // none, indexing throws and StartServer's handler ends the process.
            DirectoryInfo[] potentialRoots = new FileInfo(myPath).Directory.GetDirectories("Content");
            DirectoryInfo root = potentialRoots[0];
            Xel.Assets.Content.RootDirectory = root.FullName;
        }
        Mods = ModLoader.LoadMods();
        LoadLua();

        ObjectTypesStore = new EntityManager(Types.BuildTypes());

        Global.Network = new NetworkManager();
        PlayersStore = new PlayerList();

        SinglePlayerLevelList = new SinglePlayerLevelList();
        // The multiplayer list created here is the fallback cache that LevelRotationEntry uses
        // when no cache is assigned.
        MultiplayerLevelList = new LevelCache();
        SinglePlayerLevelList.Update();
        MultiplayerLevelList.Update();

        GUI = new GUIManager();
        GUI.ShowPerformance = false;
        Xel.GUI = GUI;

        Settings.ApplyXELSettings();
        Settings.ApplyPlazSharpSettings();

        // Defaults are set first so settings exist even when the config file is missing; a file
        // that exists replaces them.
        SetServerSettings(new ServerSettings(false));
        {
            var configFile = new FileInfo(Arguments.GetConfigFile());
            if (configFile.Exists)
            {
                // The file is opened read-only with read sharing, so other readers are not
                // blocked.
                using (FileStream stream = File.Open(configFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    SetServerSettings(JSON.DeserializeStream<ServerSettings>(stream));
                    Log("Using settings from file: " + configFile.Name, EventLogEntryType.Information, EventId.Startup);
                }
            }
            else
            {
                Console.WriteLine("Since no config file was provided, this instance will use default settings.");
                Log("No config file at: " + configFile.Name, EventLogEntryType.Warning, EventId.Startup);
            }
        }
        // OnDeserialize runs for default and file settings alike, before they are applied.
        GetSettings().OnDeserialize();

        GetSettings().Apply();

        Lobby = new LobbyController();

        Reporter = new MetaserverRegistrar();

        if (GetSettings().CloudWatchEnabled)
        {
            CloudWatch = new CloudWatchReporter();
        }
        else
        {
            CloudWatch = null;
        }

        // The server must be started before settings are applied to it and its events are hooked.
        Global.Network.StartServer(GetSettings().ServerName);
        GetSettings().ApplyToServer(Global.Network.Server);

        Global.Network.Server.OnAdminChangeLevel += LobbyController.AdminChangeLevel;
        Global.Network.Server.Log += LogMessageString;

        GUI.Screen = new GameSetupScreen(false);

        if (Mods.Count > 0)
        {
            ModLoader.FinishLoadingMods(Mods);
        }

        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine("CONFIG DONE");
        Console.ResetColor();

        Log(String.Format("The server is starting for game mode version {0}.", Settings.GameVersion), EventLogEntryType.Information, EventId.Startup);
    }

    DateTime HeartbeatLast;

    protected override void Update(GameTime gameTime)
    {
        base.DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        Xel.Update(gameTime);
        Global.Perf.Update();
        this.Deferrer.Update();
        this.Invoker.Update();
        this.Updater.Update();

        TimedActions.Update();

        Global.Network.Update();
        GUI.Update(DeltaTime);

        // Gameplay exceptions from the session update are swallowed so that one failure does not
        // stop the server loop.
        if (Session != null)
        {
            try
            {
                Session.Update();
            }
            catch (GameplayException) { /*player likely left*/ }
        }

        for (int i = 0; i < Mods.Count; i++)
        {
            Mods[i].Update();
        }

        // The lobby controller runs after the session and mods have updated for this frame.
        Lobby.Tick();

        Reporter.TryRegisterMetaserver();

        if (CloudWatch != null)
            CloudWatch.ReportIfDue();

        // A null HeartbeatTimeSeconds disables heartbeat logging; otherwise a summary of player
        // and client counts is logged each time that many seconds pass.
        if (GetSettings().HeartbeatTimeSeconds != null)
        {
            if (HeartbeatTime >= TimeSpan.FromSeconds(GetSettings().HeartbeatTimeSeconds.Value))
            {
                Log(String.Format("There are {0} total in-game players. {1} are Active BUILD(TCP Connected). {2} are Active NetPlay(UDP Recvd). {3} clients are either connected or persistent. {4} clients are only connected. {5} clients are persistent only. Max(Server) cap is {6} clients.",
                    Session.Players.Count, Global.Network.Server.TCPServ.GetActiveClientCount(), Global.Network.Server.UDPServ.GetActiveClientCount(),
                    Global.Network.Server.TCPServ.GetClientCount(), Global.Network.Server.UDPServ.GetClientCount(), Reporter.GetLastSuccess(), FrameCounter.UpdatesPerSecond), EventLogEntryType.Information, EventId.Heartbeat);

                HeartbeatLast = DateTime.UtcNow;
            }
        }
        FrameCounter.Update();
    }

    private void LogMessageString(string message)
    {
        Log(message, EventLogEntryType.Information, EventId.Default);
    }

    /// <summary>
    /// Throttles by the caller's timestamp: if last is less than 60 minutes ago the message is
    /// dropped; otherwise last is set to now and the message is written. Event log output requires
    /// loaded settings with UseEventLog, and console output happens when settings are missing or
    /// UseConsoleLog is set.
    /// </summary>
    public void WriteLog(string message, EventLogEntryType type, EventId item, ref DateTime last)
    {
        if (DateTime.Now - TimeSpan.FromMinutes(60) < last)
            return;

        last = DateTime.Now;

        if (GetSettings() != null && GetSettings().UseEventLog)
        {
            GameService.Instance.LogEvent(message, type, (int)item);
        }
        if(GetSettings() == null || GetSettings().UseConsoleLog)
            Console.WriteLine($"[{DateTime.Now}|Event:{type}|{item}] {message}");
    }

    public void Log(string message, EventLogEntryType type, EventId item)
    {
        // A fresh MinValue timestamp makes the throttle check fail every time, so Log always
        // writes.
        DateTime last = DateTime.MinValue;
        WriteLog(message, type, item, ref last);
    }

    protected override void Draw(GameTime gameTime)
    {
        // Rendering is not supported, so any draw call throws.
        throw new InvalidOperationException("This is a server only executable!");
    }
}
