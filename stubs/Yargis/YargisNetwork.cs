// Stand-in for Yargis.Network, the game's networking. Its wire is plain text over TCP: a client
// sends its name as the first line and joins as a human player; broadcasts and chat reach every
// client as a line; "/admin PASSWORD" makes a client an admin, who may then send "/level NAME".
// Closing the connection removes the player. There is no UDP, discovery or metaserver traffic.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PlazSharp;
using PlazSharp.Serialization;

namespace Yargis.Network
{
    public enum Command
    {
        ServerChat,
        ServerLevelSelect,
        ServerLevelOptions,
        ServerStartGame,
        ServerEndGame,
        ServerMultiplayer,
        ServerKick,
    }

    public static class NetworkSettings
    {
        public const string DEFAULT_LEVEL_NAME = "Training";
        public const string DEFAULT_MULTIPLAYER_LEVEL_NAME = "Arena";
    }

    public interface IBanProvider { }

    public class LocalBanProvider : IBanProvider
    {
        public const string DEFAULT_BAN_FILENAME = "BanList.json";

        public string BanFile { get; set; } = DEFAULT_BAN_FILENAME;
    }

    public class MetaserverBanProvider : IBanProvider
    {
        public string MetaserverAuthToken { get; set; }
    }

    /// <summary>No metaserver can be reached: a registration is written to the server's log.</summary>
    public static class MetaserverClient
    {
        public static bool Register(YargisServer server, string name, int port, int players, int? maxPlayers, bool passworded, string authToken)
        {
            server.WriteLog(string.Format("Metaserver registration: \"{0}\" on TCP port {1}, {2}/{3} players, {4}, {5}.",
                name, port, players, maxPlayers?.ToString() ?? "unlimited",
                passworded ? "password required" : "no password", string.IsNullOrEmpty(authToken) ? "no token" : "with token"));
            return true;
        }
    }

    public class Client
    {
        private readonly TcpClient connection;
        private readonly StreamWriter writer;

        public Client(TcpClient connection)
        {
            this.connection = connection;
            writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\n" };
            IP = ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString();
        }

        public string Username { get; set; }
        public string IP { get; }
        public bool IsAdmin { get; set; }
        public Player Player { get; set; }
        public bool Connected => connection.Connected;

        public void Send(string line)
        {
            try
            {
                lock (writer) writer.WriteLine(line);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
        }

        public void Close()
        {
            connection.Close();
        }
    }

    public class ClientTable
    {
        private readonly Dictionary<int, Client> clients = new Dictionary<int, Client>();
        private int nextId;

        public void ForEachClient(Action<KeyValuePair<int, Client>> action)
        {
            KeyValuePair<int, Client>[] snapshot;
            lock (clients) snapshot = clients.ToArray();
            foreach (var client in snapshot)
                action(client);
        }

        public int GetClientCount()
        {
            lock (clients) return clients.Count;
        }

        public int GetActiveClientCount()
        {
            lock (clients) return clients.Values.Count(c => c.Connected);
        }

        public void Add(Client client)
        {
            lock (clients) clients.Add(nextId++, client);
        }

        public bool Remove(Client client)
        {
            lock (clients)
            {
                foreach (var entry in clients)
                    if (entry.Value == client)
                        return clients.Remove(entry.Key);
            }
            return false;
        }
    }

    public class YargisServer
    {
        public YargisServer(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Password { get; set; }
        public string AdminPassword { get; set; }
        public bool AdminRemoteConsole { get; set; }
        public TimeSpan AdminMessageTime { get; set; }
        public IBanProvider BanProvider { get; set; } = new LocalBanProvider();
        public bool OnlyAdminsChat { get; set; }
        public bool EnablePlayerSync { get; set; }
        public long? IdleTimeTicks { get; set; }
        public bool IdleKickAdmins { get; set; }

        public ClientTable TCPServ { get; } = new ClientTable();
        public ClientTable UDPServ { get; } = new ClientTable();
        public int DroppedPackets { get; set; }
        public float AvgUDPAgeMs { get; set; }
        public int DroppedSerialPackets { get; set; }

        public event Action<string> Log;
        public event Action<string> OnAdminChangeLevel;

        public void WriteLog(string message)
        {
            Log?.Invoke(message);
        }

        public void Broadcast(object[] data)
        {
            string line = string.Join(" ", data);
            TCPServ.ForEachClient(c => c.Value.Send(line));
        }

        public void Join(Client client)
        {
            client.Player = new Player { Name = client.Username, PlayerType = PlayerType.Human };
            Global.Session.Players.Add(client.Player);
            TCPServ.Add(client);
            WriteLog(string.Format("{0} joined from {1}.", client.Username, client.IP));
        }

        public void Leave(Client client)
        {
            if (!TCPServ.Remove(client))
                return;
            Global.Session.Players.Remove(client.Player);
            WriteLog(client.Username + " left.");
        }

        public void Receive(Client client, string line)
        {
            if (line.StartsWith("/admin ") && !string.IsNullOrEmpty(AdminPassword) && line.Substring(7) == AdminPassword)
            {
                client.IsAdmin = true;
                client.Send(Command.ServerChat + " You are logged in as an admin.");
                WriteLog(client.Username + " logged in as an admin.");
            }
            else if (line.StartsWith("/level ") && client.IsAdmin)
            {
                OnAdminChangeLevel?.Invoke(line.Substring(7));
            }
        }

        public void Kick(Player player, string reason, string message, bool announce)
        {
            if (announce)
                Broadcast(new object[] { Command.ServerKick, player.Name, reason });
            TCPServ.ForEachClient(c =>
            {
                if (c.Value.Player != player)
                    return;
                c.Value.Send(Command.ServerKick + " " + message);
                TCPServ.Remove(c.Value);
                c.Value.Close();
            });
            WriteLog(string.Format("{0} was kicked: {1}", player.Name, reason));
        }
    }

    public class NetworkManager
    {
        private readonly ConcurrentQueue<Action> received = new ConcurrentQueue<Action>();

        public YargisServer Server { get; private set; }

        public float ShipSyncDelayMs => 1000f / Global.Settings.NetServerSyncRate;

        public void StartServer(string name)
        {
            Server = new YargisServer(name);
            Global.Game.Session = new GameSession(Global.Game.PlayersStore);
            var listener = new TcpListener(DefaultNetworkSettings.ServerIP ?? IPAddress.Any, Global.Settings.NetTCPPort);
            listener.Start();
            Threads.StartThread("TCP Listen", true, () =>
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    Threads.StartThread("TCP Client", true, () => Serve(connection));
                }
            });
        }

        private void Serve(TcpClient connection)
        {
            var client = new Client(connection);
            YargisServer server = Server;
            try
            {
                var reader = new StreamReader(connection.GetStream());
                client.Username = reader.ReadLine();
                if (string.IsNullOrWhiteSpace(client.Username))
                    return;
                received.Enqueue(() => server.Join(client));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string text = line;
                    received.Enqueue(() => server.Receive(client, text));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            finally
            {
                received.Enqueue(() => server.Leave(client));
                connection.Close();
            }
        }

        /// <summary>Applies joins, leaves and client lines on the game thread.</summary>
        public void Update()
        {
            while (received.TryDequeue(out Action action))
                action();
        }
    }

    public static class TransmitNetworkGame
    {
        public static void SendChat(string text)
        {
            Global.Network.Server.Broadcast(new object[] { Command.ServerChat, text });
        }

        public static void SendLevelOptions(GameRules rules)
        {
            Global.Network.Server.Broadcast(new object[] { Command.ServerLevelOptions, JSON.Serialize(rules, false) });
        }

        public static void SendMultiplayer()
        {
            Global.Network.Server.Broadcast(new object[] { Command.ServerMultiplayer });
        }
    }

    public static class ReceiveNetworkGame
    {
        public static void ReceiveLevelSelect(string[] data)
        {
            var level = Newtonsoft.Json.JsonConvert.DeserializeObject<LoadableFile>(data[1]);
            Global.Session.Level = level;
            Global.Network.Server.WriteLog("Level selected: " + level.DisplayName);
            Global.Network.Server.Broadcast(new object[] { Command.ServerLevelSelect, level.DisplayName });
        }

        public static void ReceiveLevelOptionsReal(GameRules rules)
        {
            Global.Session.Rules = rules;
            Global.Network.Server.WriteLog(string.Format("Level options: time limit {0} seconds.", rules.TimeLimitSeconds));
        }
    }
}
