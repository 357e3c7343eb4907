/*
 * Hosts the server game loop on its own thread, started either by the service's OnStart and OnStop
 * or by calling StartGameThread and StopGameThread directly. The thread creates and starts the
 * ServerGame, so Game stays null until that thread has run. It then ticks the game until the
 * volatile stopping flag is set. Between ticks it sleeps for a settings-given time, which depends
 * on whether any human players are connected.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Yargis;

/// <summary>
/// Runs the server game on its own thread, as a Windows service or under the console.
/// </summary>
internal sealed class GameService : ServiceBase
{
    /// <summary>The event log source the server writes under.</summary>
    public const string EVENT_SOURCE = "YargisServer";

    public static GameService Instance { get; private set; }

    private readonly string[] arguments;
    private Thread gameThread;
    private volatile bool stopping;

    public GameService(string[] args)
    {
        ServiceName = YargisServer.ServiceUtils.DEFAULT_SERVICE_NAME;
        arguments = args;
        Instance = this;
    }

    public ServerGame Game { get; private set; }

    public void StartGameThread(string[] args)
    {
        stopping = false;
        gameThread = Threads.StartThread("Game", false, () =>
        {
            Game = new ServerGame(args);
            Game.StartServer();
            while (!stopping)
            {
                Game.Tick();
                // A null sleep setting means the loop ticks again at once.
                int? sleepMs = Global.Session.Players.HumanCount == 0 ? Game.GetSettings().SleepTimeMainIdleMs : Game.GetSettings().SleepTimeMainMs;
                if (sleepMs != null)
                    Thread.Sleep(sleepMs.Value);
            }
        });
    }

    public void StopGameThread()
    {
        stopping = true;
        // Join blocks until the current tick finishes and the loop sees the flag.
        gameThread?.Join();
    }

    public bool IsRunning()
    {
        return gameThread != null && gameThread.IsAlive;
    }

    public void LogEvent(string message, EventLogEntryType type, int id)
    {
        EventLog.WriteEntry(EVENT_SOURCE, message, type, id);
    }

    protected override void OnStart(string[] args)
    {
        StartGameThread(arguments);
    }

    protected override void OnStop()
    {
        StopGameThread();
    }
}
