// Stand-in for the Yargis game assembly: the game object and its statics, players, the session
// that runs a match until its time limit, the level cache reading Content/Levels, and the screens.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using NLua;
using XEL;
using XEL.GUI;
using XEL.GUI.Controls;
using Yargis.GUI.Screens;
using Yargis.Network;

namespace Yargis
{
    public class YargisGame : Game
    {
        public YargisGame(YargisArguments arguments)
        {
            Global.Game = this;
        }

        public GameSession Session { get; set; }
        public PlayerList PlayersStore { get; set; }
        public List<Mod> Mods { get; set; }
        public EntityManager ObjectTypesStore { get; set; }
        public SinglePlayerLevelList SinglePlayerLevelList { get; set; }
        public LevelCache MultiplayerLevelList { get; set; }
        public GUIManager GUI { get; set; }
        public float DeltaTime { get; set; }
        public virtual bool IsActive_Real => true;

        /// <summary>Actions queued from any thread and run on the game thread.</summary>
        public ActionQueue Invoker { get; } = new ActionQueue();
        public ActionQueue Deferrer { get; } = new ActionQueue();
        public ActionQueue Updater { get; } = new ActionQueue();

        protected void LoadLua()
        {
            Global.Lua = new Lua();
            Global.Lua["Game"] = this;
        }
    }

    public class ActionQueue
    {
        private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

        public void Invoke(Action action)
        {
            actions.Enqueue(action);
        }

        public void Update()
        {
            while (actions.TryDequeue(out Action action))
                action();
        }
    }

    public static class Global
    {
        public static YargisGame Game;
        public static GameSession Session => Game.Session;
        public static GUIManager GUI => Game.GUI;
        public static NetworkManager Network;
        public static Lua Lua;
        public static Settings Settings = new Settings();
        public static bool NoGraphics;
        public static PerformanceMonitor Perf = new PerformanceMonitor();
    }

    /// <summary>The game's profiler of drawing and loading; a server draws nothing.</summary>
    public class PerformanceMonitor
    {
        public void Update() { }
    }

    public class Settings
    {
        public static bool setContentRootDir;
        public static string GameVersion = "1.8.6.9";

        /// <summary>Display and sound settings of XEL; a server has neither.</summary>
        public static void ApplyXELSettings() { }

        /// <summary>Settings PlazSharp takes from the game; the server sets them itself.</summary>
        public static void ApplyPlazSharpSettings() { }

        public int NetTCPPort { get; set; } = 1244;
        public int NetUDPPort { get; set; } = 1245;
        public float NetExpirePacketsTimeMs { get; set; }
        public float NetServerSyncRate { get; set; } = 10f;
        public float NetServerPingTimeMs { get; set; }
        public float NetServerIdlePingMs { get; set; }
        public float NetServerIdleDisconnectMs { get; set; }
        public int? NetMaxPlayers { get; set; }
        public bool NetMidgameJoins { get; set; }
        public int? NetDiscoveryPort { get; set; }
        public string NetMOTD { get; set; }
    }

    public class YargisArguments
    {
        public YargisArguments(string[] arguments) { }

        /// <summary>Handles the game client's graphics driver switches; the server takes none.</summary>
        public void ProcessNativeInstructions() { }
    }

    public class Mod
    {
        public virtual void Update() { }
    }

    /// <summary>Mods are not loaded by the dedicated server.</summary>
    public static class ModLoader
    {
        public static List<Mod> LoadMods() => new List<Mod>();
        public static void FinishLoadingMods(List<Mod> mods) { }
    }

    public static class Types
    {
        /// <summary>The entity types of the game; the stand-in has none.</summary>
        public static List<Type> BuildTypes() => new List<Type>();
    }

    public class EntityManager
    {
        public EntityManager(List<Type> types)
        {
            EntityTypes = types;
        }

        public List<Type> EntityTypes { get; }
    }

    public class GameplayException : Exception { }

    public static class Threads
    {
        public static void SetThreadCulture()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        }

        public static Thread StartThread(string name, bool background, Action action)
        {
            var thread = new Thread(() =>
            {
                SetThreadCulture();
                action();
            }) { Name = name, IsBackground = background };
            thread.Start();
            return thread;
        }
    }

    public static class MiscUtils
    {
        public static void SetCurrentDirectory()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    public static class ErrorHandler
    {
        public static void InstallErrorHandler(string title, Action onError, string message)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Console.Error.WriteLine("{0}: {1}{2}{3}", title, message, Environment.NewLine, e.ExceptionObject);
                onError?.Invoke();
            };
        }
    }

    public enum PlayerType
    {
        Human,
        AI,
    }

    public class Player
    {
        public string Name { get; set; }
        public PlayerType PlayerType { get; set; }
    }

    public class PlayerList
    {
        private readonly List<Player> players = new List<Player>();
        private int botsAdded;

        public int Count => players.Count;
        public Player this[int index] => players[index];
        public int HumanCount => players.Count(p => p.PlayerType == PlayerType.Human);

        public void Add(Player player)
        {
            players.Add(player);
        }

        public bool Remove(Player player)
        {
            return players.Remove(player);
        }

        public Player AddAIPlayer()
        {
            var bot = new Player { Name = "Bot " + ++botsAdded, PlayerType = PlayerType.AI };
            Add(bot);
            return bot;
        }

        public void KickPlayer(Player player, string reason, string message, TimeSpan? banTime, bool announce)
        {
            if (Remove(player))
                Global.Network.Server.Kick(player, reason, message, announce);
        }
    }

    /// <summary>The multiplayer game: the selected level and rules, and the match while it runs.</summary>
    public class GameSession
    {
        private float matchSeconds;

        public GameSession(PlayerList players)
        {
            Players = players;
        }

        public PlayerList Players { get; }
        public bool IsActive { get; set; }
        public LoadableLevel Level { get; set; }
        public GameRules Rules { get; set; }

        public event Action OnSessionEnd;

        public void Start()
        {
            matchSeconds = 0;
            IsActive = true;
            Global.GUI.Screen = new MatchScreen();
            Global.Network.Server.Broadcast(new object[] { Command.ServerStartGame, Level });
        }

        public void Update()
        {
            if (!IsActive)
                return;
            matchSeconds += Xel.DeltaTime;
            if (Rules != null && matchSeconds >= Rules.TimeLimitSeconds)
            {
                IsActive = false;
                Global.GUI.Screen = new ResultsScreen();
                Global.Network.Server.Broadcast(new object[] { Command.ServerEndGame, Level });
                OnSessionEnd?.Invoke();
            }
        }
    }

    public class GameRules
    {
        public GameRules() { }

        public GameRules(GameRules rules)
        {
            TimeLimitSeconds = rules.TimeLimitSeconds;
        }

        public float TimeLimitSeconds { get; set; } = 300f;
    }

    public class LoadableLevel
    {
        public string DisplayName { get; set; }

        public override string ToString() => DisplayName;
    }

    public class LoadableFile : LoadableLevel
    {
        public LoadableFile() { }

        public LoadableFile(LoadableFile file)
        {
            DisplayName = file.DisplayName;
            FilePath = file.FilePath;
        }

        public string FilePath { get; set; }
    }

    public class CachedLoadableFile : LoadableFile
    {
        public CachedLoadableFile(string path)
        {
            FilePath = path;
            DisplayName = Path.GetFileNameWithoutExtension(path);
        }
    }

    /// <summary>A level file: JSON holding the level's rules.</summary>
    public class Level
    {
        public GameRules Rules { get; set; } = new GameRules();

        public static Level Load(LoadableFile file)
        {
            return JsonConvert.DeserializeObject<Level>(File.ReadAllText(file.FilePath));
        }
    }

    /// <summary>The level files found in a folder of the content root.</summary>
    public class LevelCache
    {
        private readonly string folder;

        public LevelCache() : this("Levels") { }

        protected LevelCache(string folder)
        {
            this.folder = folder;
        }

        public List<CachedLoadableFile> Levels { get; } = new List<CachedLoadableFile>();

        public void Update()
        {
            Levels.Clear();
            var directory = new DirectoryInfo(Path.Combine(Xel.Assets.Content.RootDirectory, folder));
            if (directory.Exists)
                Levels.AddRange(directory.GetFiles().OrderBy(f => f.Name).Select(f => new CachedLoadableFile(f.FullName)));
        }
    }

    public class SinglePlayerLevelList : LevelCache
    {
        public SinglePlayerLevelList() : base("Campaign") { }
    }
}

namespace Yargis.GUI.Screens
{
    public class GameSetupScreen : Control
    {
        public GameSetupScreen(bool singlePlayer)
        {
            Name = "GameSetupScreen";
            var start = new Button { Name = "MPStart" };
            start.Events.Add("OnClick", c => Global.Session.Start());
            var content = new Control { Name = "GameSetupScreenContent" };
            content.Children.Add(start);
            Children.Add(content);
        }
    }

    public class MatchScreen : Control
    {
        public MatchScreen()
        {
            Name = "MatchScreen";
        }
    }

    public class ResultsScreen : Control
    {
        public ResultsScreen()
        {
            Name = "ResultsScreen";
            var accept = new Button { Name = "Continue", Group = Button.ACCEPT_BUTTON_GROUP };
            accept.Events.Add("OnClick", c =>
            {
                Global.GUI.Screen = new GameSetupScreen(false);
                TransmitNetworkGame.SendMultiplayer();
            });
            Children.Add(accept);
        }
    }
}
