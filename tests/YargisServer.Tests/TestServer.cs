using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Yargis;

/// <summary>Loads a server game in this process, listening on a free loopback port.</summary>
internal static class TestServer
{
    public static int Port;

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is released again for the server to
        // bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Writes the settings (JSON members) to a file and loads the game with -config FILE.</summary>
    public static ServerGame Start(string settings = "")
    {
        // Stored for TestClient, which connects to the most recently started server.
        Port = FreePort();
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "{\"ServerIP\":\"127.0.0.1\",\"UseEventLog\":false,\"MetaserverEnabled\":false,\"TCPPort\":" + Port
            + (settings == "" ? "" : "," + settings) + "}");
        return Load("-config", path);
    }

    public static ServerGame Load(params string[] arguments)
    {
        var game = new ServerGame(arguments);
        // StartServer looks for Content beside the test host's exe; the test's folder holds it.
        Settings.setContentRootDir = false;
        // LoadContent is not public, so it is invoked by reflection.
        typeof(ServerGame).GetMethod("LoadContent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
        return game;
    }

    public static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms and gives up after 20 seconds with a TimeoutException.
        DateTime deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException();
            Thread.Sleep(10);
        }
    }

    /// <summary>Runs the action and returns what it wrote to the console.</summary>
    public static string Console(Action action)
    {
        TextWriter console = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // The real console is restored even when the action throws.
            System.Console.SetOut(console);
        }
        return output.ToString();
    }
}

/// <summary>A player connected over TCP, as a game client joins.</summary>
internal sealed class TestClient : IDisposable
{
    private readonly TcpClient connection = new TcpClient();
    private readonly StreamReader reader;
    private readonly StreamWriter writer;

    public TestClient(string name)
    {
        connection.Connect(IPAddress.Loopback, TestServer.Port);
        // Reads fail after 20 seconds instead of blocking a test forever.
        connection.ReceiveTimeout = 20000;
        reader = new StreamReader(connection.GetStream());
        writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
        // Counted before the name goes out, so the wait ends only once this client has joined.
        int players = Global.Session.Players.Count;
        Send(name);
        TestServer.WaitFor(() =>
        {
            // Pumps the network on each poll so the join can be taken in.
            Global.Network.Update();
            return Global.Session.Players.Count > players;
        });
    }

    public void Send(string line)
    {
        writer.WriteLine(line);
    }

    /// <summary>Reads lines up to the first that starts with the text.</summary>
    public string ReadUntil(string start)
    {
        string line;
        while (!(line = reader.ReadLine()).StartsWith(start)) { }
        return line;
    }

    public string ReadLine() => reader.ReadLine();

    public void Dispose()
    {
        connection.Close();
    }
}
