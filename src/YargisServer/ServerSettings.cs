using System;
using System.Net;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using PlazSharp.Serialization;
using PlazSharp;
using Yargis;
using Yargis.Network;
using Microsoft.Xna.Framework;

namespace YargisServer
{
	/// <summary>
	/// A container for settings for the server, to be serialized to/from
	/// an XML file.
	/// </summary>
	public sealed class ServerSettings : IGameSerializable
	{
		#region Version

		/// <summary>
		/// The server build version.
		/// </summary>
		[DefaultValue("1.8.6.9")]
		[ReadOnly(true)]
		[SerializeIgnoreReadOnly]
		[Category("Version")]
		[Description("")]
		public string SettingsVersion { get; set; }

		#endregion

		#region Ports and IP

		/// <summary>
		/// IP address for the server to bind to or blank to listen on all IPs.
		/// </summary>
		[DefaultValue("")]
		[Category("Ports and IP")]
		[Description("IP address for the server to bind to or blank to listen on all IPs.")]
		public string ServerIP { get; set; }

		/// <summary>
		/// The TCP port to use for establishing a connection.
		/// </summary>
		[DefaultValue(1244)]
		[Category("Ports and IP")]
		[Description("The server will listen for connections on this port.")]
		public int TCPPort { get; set; }

		/// <summary>
		/// The UDP port to use for gameplay.
		/// </summary>
		[DefaultValue(1245)]
		[Category("Ports and IP")]
		[Description("The game will use this port for gameplay.")]
		public int UDPPort { get; set; }

		#endregion

		#region Timing and game start

		/// <summary>
		/// How long a packet will remain in the send queue before being
		/// sent or discarded.
		/// </summary>
		[DefaultValue(500f)]
		[Category("Tuning")]
		[Description("In milliseconds. If this amount of time has passed before the server receives a packet, the packet will not be broadcasted.")]
		public float PacketExpireTimeMs { get; set; }

		/// <summary>
		/// If a client doesn't receive data from the server this long, it
		/// will ping the server.
		/// </summary>
		[DefaultValue(8000f)]
		[Category("Tuning")]
		[Description("In milliseconds. Requests clients ping the server after this time elapses.")]
		public float ClientPingTimeMs { get; set; }

		/// <summary>
		/// Pings clients if they're idle for this long, per peer.
		/// </summary>
		[DefaultValue(11000f)]
		[Category("Tuning")]
		[Description("In milliseconds. Pings a client if this amount of time elapses with no traffic.")]
		public float ClientIdlePingTimeMs { get; set; }

		/// <summary>
		/// The server will disconnect a player automatically if no
		/// data is received this long despite pinging.
		/// </summary>
		[DefaultValue(22000f)]
		[Category("Tuning")]
		[Description("In milliseconds. Disconnects a client if this amount of time elapses with no traffic.")]
		public float ClientIdleDisconnectTimeMs { get; set; }

		/// <summary>
		/// How often the client or the server will send out sync packets.
		/// </summary>
		[DefaultValue(10f)]
		[Category("Tuning")]
		[Description("In hertz. Server and clients will send out updates on their ships this number of times per second. Less frequently syncronized objects will have their rate based on this. Decrease rate to reduce network traffic, increase rate to improve game precision.")]
		public float SyncRate { get; set; }

		/// <summary>
		/// Amount of time the network thread sleeps between ticks.
		/// </summary>
		[DefaultValue(1)]
		[Category("Tuning")]
		[Description("(Advanced) Time, in milliseconds, for the server networking threads to sleep if no activity. Enter -1 for no sleeping.")]
		public int SleepTimeNetworkMs { get; set; }

		/// <summary>
		/// Amount of time the main thread sleeps between ticks.
		/// </summary>
		[DefaultValue(1)]
		[Category("Tuning")]
		[Description("(Advanced) Time, in milliseconds, for the main server thread to sleep per update. Enter blank for no sleeping.")]
		public int? SleepTimeMainMs { get; set; }

		/// <summary>
		/// Amount of time the main thread sleeps between ticks when
		/// the server is idle.
		/// </summary>
		[DefaultValue(1000)]
		[Category("Tuning")]
		[Description("(Advanced) Time, in milliseconds, for the main server thread to sleep per update if no players are connected. Enter blank for no sleeping.")]
		public int? SleepTimeMainIdleMs { get; set; }
		#endregion

		#region Discovery

		/// <summary>
		/// The name of the server, shown on discovery listings.
		/// </summary>
		[Category("Discovery")]
		[Description("Server name to advertise locally and to the metaserver.")]
		public string ServerName { get; set; }

		/// <summary>
		/// Token of authentication sent with metaserver messages to identify
		/// the game to receive metaserver updates.
		/// </summary>
		[DefaultValue("")]
		[Category("Discovery")]
		[Description("Authentication token to send to the metaserver.")]
		public string MetaserverAuthToken { get; set; }

		/// <summary>
		/// The number of seconds between sending reregistration
		/// messages to the metaserver.
		/// </summary>
		[DefaultValue(150f)]
		[Category("Discovery")]
		[Description("In seconds, how often to update the metaserver.")]
		public float MetaserverRegisterFrequencySeconds { get; set; }

		/// <summary>
		/// Flag to mark this server advertised on the metaserver.
		/// </summary>
		[DefaultValue(true)]
		[Category("Discovery")]
		[Description("Advertise this server on the internet metaserver.")]
		public bool MetaserverEnabled { get; set; }

		/// <summary>
		/// The port on which to advertise the server over UDP for
		/// local network discovery. Leave null to disable local discovery.
		/// </summary>
		[DefaultValue(1246)]
		[Category("Discovery")]
		[Description("Advertise this server via local discovery on this UDP port (1246 default.) Blank to disable local discovery.")]
		public int? DiscoveryPort { get; set; }

		#endregion

		#region Admin

		/// <summary>
		/// Password necessary to connect to this server.
		/// </summary>
		[DefaultValue("")]
		[Category("Discovery")]
		[Description("If not blank, players must enter this password to connect.")]
		public string GamePassword { get; set; }

		#endregion

		#region Appearance

		/// <summary>
		/// MOTD displayed to players on the server.
		/// </summary>
		[EditorMultiLineString]
		[Category("Appearance")]
		[Description("Message shown to players in the server message window.")]
		public string MessageOfTheDay { get; set; }

		#endregion

		#region Admin

		[DefaultValue("")]
		[Category("Admin")]
		[Description("This password, if a non-blank password is specified, will allow a user to login as an admin.")]
		public string AdminPassword { get; set; }

		[DefaultValue(false)]
		[Category("Admin")]
		[Description("If true, admins will be able to access the server's console remotely.")]
		public bool AdminRemoteConsole { get; set; }

		[DefaultValue(5f)]
		[Category("Admin")]
		[Description("Length of time admin messages will stay on the screen.")]
		public float AdminMessageTimeSeconds { get; set; }

		[DefaultValue(false)]
		[Category("Admin")]
		[Description("Players/IPs banned on the metaserver will be banned on this server. Bans on this server will be submitted to the metaserver (if an authentication token is provided.)")]
		public bool UseMetaserverBans { get; set; }

		[DefaultValue("BanList.json")]
		[Category("Admin")]
		[Description("Server bans are saved/loaded from this file, if not blank. Specify either an absolute path or a path relative to the save game folder.")]
		public string BanFile { get; set; }
		#endregion

		#region Gameplay

		/// <summary>
		/// The maximum number of players the server will permit to connect
		/// before rejecting a join.
		/// </summary>
		[DefaultValue(8)]
		[Category("Gameplay")]
		[Description("The maximum number of players that can connect to the server at once. Blank for no limit.")]
		public int? MaxPlayers { get; set; }

		/// <summary>
		/// If using Story mode, the rotation that the server will play through.
		/// </summary>
		[Category("Gameplay")]
		[Description("The levels, in order, for the server to play.")]
		public List<LevelRotationEntry> LevelRotation { get; set; }

		/// <summary>
		/// Number of bots to spawn if the active human players
		/// is below a certain amount.
		/// </summary>
		[DefaultValue(4)]
		[Category("Gameplay")]
		[Description("Number of bots that may be added to the server if the number of players is too low. Blank for no bots.")]
		public int? BotFill { get; set; }
		#endregion
		#region Timing and game start

		/// <summary>
		/// Amount of time the setup screen will countdown before
		/// starting the game.
		/// </summary>
		[DefaultValue(20f)]
		[Category("Timing and game start")]
		[Description("Time, in seconds, to spend on the setup screen before starting game.")]
		public float SetupTimeSeconds { get; set; }

		/// <summary>
		/// Amount of time the results screen will display before
		/// advancing to the next level.
		/// </summary>
		[DefaultValue(10f)]
		[Category("Timing and game start")]
		[Description("Time, in seconds, to spend on the results screen before advancing.")]
		public float ResultsTimeSeconds { get; set; }

		/// <summary>
		/// Amount of time the game will run with no players before
		/// aborting and resetting the game.
		/// </summary>
		[DefaultValue(90f)]
		[Category("Timing and game start")]
		[Description("Time, in seconds, to continue running the game with no players before terminating the game. If blank, the server will never abort the game.")]
		public float? AbortTimeSeconds { get; set; }

		/// <summary>
		/// The number of players needed before the game will start.
		/// </summary>
		[DefaultValue(2)]
		[Category("Timing and game start")]
		[Description("Minimum number of players to start game.")]
		public int PlayersToStart { get; set; }

		/// <summary>
		/// If true, players can join a game in progress.
		/// </summary>
		[DefaultValue(true)]
		[Category("Timing and game start")]
		[Description("Can players join a game in progress.")]
		public bool MidgameJoins { get; set; }

		/// <summary>
		/// Amount of time a player may be idle for before being booted
		/// from the server.
		/// </summary>
		[DefaultValue(300f)]
		[Category("Timing and game start")]
		[Description("Number of seconds a player may be idle for before being kicked. If blank, players will not be kicked for being idle. This is accurate to within the ping time.")]
		public float? IdleTimeSeconds { get; set; }

		[DefaultValue(false)]
		[Category("Timing and game start")]
		[Description("If true, logged in admins may be kicked for being idle. If false, admins are exempt from the idle kick.")]
		public bool IdleKickAdmins { get; set; }
		#endregion

		#region Diagnostics

		/// <summary>
		/// If true, diagnostic messages will be written to the event log.
		/// </summary>
		[DefaultValue(true)]
		[Category("Diagnostics")]
		[Description("If true, diagnostic messages will be written to the event log.")]
		public bool UseEventLog { get; set; }

		/// <summary>
		/// If true, diagnostics will be written to the console.
		/// </summary>
		[DefaultValue(false)]
		[Category("Diagnostics")]
		[Description("If true, diagnostic messages will be written to the console.")]
		public bool UseConsoleLog { get; set; }

		/// <summary>
		/// If non-null, the interval between heartbeat stat dumps to the event log.
		/// </summary>
		[DefaultValue(null)]
		[Category("Diagnostics")]
		[Description("If provided, the server will write heartbeat diagnostics messages to the event log, with this number of seconds between heartbeats. Heartbeat messages have event ID 3.")]
		public float? HeartbeatTimeSeconds { get; set; }
		#endregion
		#region Advanced features

		/// <summary>
		/// If true, players will be able to say/see what each other type
		/// in chat.
		/// </summary>
		[DefaultValue(true)]
		[Category("Features")]
		[Description("Enables text chat between players. If false, only admins can use text chat.")]
		public bool EnableChat { get; set; }

		/// <summary>
		/// If true, the player list will be synchronized across the
		/// network.
		/// </summary>
		[DefaultValue(true)]
		[Category("Features")]
		[Description("(Advanced) Enables synchronizing the player list to all players. Disabling this will break many levels.")]
		public bool EnablePlayerSync { get; set; }
		#endregion

		#region Amazon CloudWatch
		/// <summary>
		/// If true, metrics will be submitted to CloudWatch.
		/// </summary>
		[DefaultValue(false)]
		[Category("Amazon CloudWatch")]
		[Description("Enables Amazon CloudWatch reporting features.")]
		public bool CloudWatchEnabled { get; set; }

		/// <summary>
		/// If true, metrics will include the current EC2 instance ID.
		/// </summary>
		[DefaultValue(true)]
		[Category("Amazon CloudWatch")]
		[Description("Submits the EC2 instance ID with CloudWatch metrics.")]
		public bool ReportEC2InstanceID { get; set; }

		/// <summary>
		/// If true, metrics will include the server name.
		/// </summary>
		[DefaultValue(true)]
		[Category("Amazon CloudWatch")]
		[Description("Submits the server name with CloudWatch metrics.")]
		public bool ReportServerName { get; set; }

		/// <summary>
		/// Minutes between sending metrics to the Amazon API.
		/// </summary>
		[DefaultValue(1f)]
		[Category("Amazon CloudWatch")]
		[Description("Metrics will be sent to CloudWatch with this interval, in minutes.")]
		public float CloudWatchMinutes { get; set; }

		/// <summary>
		/// AWS App ID for authentication to CloudWatch.
		/// </summary>
		[DefaultValue("")]
		[Category("Amazon CloudWatch")]
		[Description("App ID to use with Amazon CloudWatch.")]
		public string AWSAppID { get; set; }

		/// <summary>
		/// AWS App Secret for authentication to CloudWatch.
		/// </summary>
		[DefaultValue("")]
		[Category("Amazon CloudWatch")]
		[Description("Secret app key to use with Amazon CloudWatch.")]
		public string AWSAppSecret { get; set; }

		/// <summary>
		/// AWS endpoint region for CloudWatch.
		/// </summary>
		[DefaultValue("")]
		[Category("Amazon CloudWatch")]
		[Description("Region identifier to use (e.g. us-west-2).")]
		public string AWSRegion { get; set; }
		#endregion

		/// <summary>
		/// Creates a new default server settings object.
		/// </summary>
		/// <param name="addDefaultLevelRotation">If true, a default level rotation will be added.</param>
		public ServerSettings(bool addDefaultLevelRotation = false)
		{
			// The DefaultValue attribute on SettingsVersion is not used here. A new object records
			// the running build, and OnSerialize overwrites it again before each save.
			this.SettingsVersion = Application.ProductVersion;


			#region Ports and IP
			this.ServerIP = string.Empty;
			// These constructor values mirror the DefaultValue attributes on the properties.
			// Change both together so fresh objects and attribute defaults agree.
			this.TCPPort = 1244;
			this.UDPPort = 1245;
			#endregion

			#region Timing and game start
			this.PacketExpireTimeMs = 500f;
			this.ClientPingTimeMs = 8000f;
			this.ClientIdlePingTimeMs = 11000f;
			// At 22000 ms this is double the 11000 ms idle ping time. A client that has just been
			// idle-pinged has about 11000 ms more to answer before it is disconnected.
			this.ClientIdleDisconnectTimeMs = 22000f;
			// In hertz: 10 means one ship update every 100 ms.
			this.SyncRate = 10f;

			// Per the property description, -1 means the network threads never sleep. The same
			// value feeds the TCP and UDP sleeps in Apply.
			this.SleepTimeNetworkMs = 1;
			// Null means the main thread does not sleep. The idle value of 1000 ms applies only
			// while no players are connected.
			this.SleepTimeMainMs = 1;
			this.SleepTimeMainIdleMs = 1000;
			#endregion

			#region Discovery

			// ServerName and MessageOfTheDay have no DefaultValue attribute, so these constructor
			// values are their only defaults.
			this.ServerName = "Unnamed";
			this.MetaserverAuthToken = string.Empty;

			this.MetaserverRegisterFrequencySeconds = 150f;
			this.MetaserverEnabled = true;

			this.DiscoveryPort = 1246;
			#endregion

			#region Admin
			this.GamePassword = string.Empty;

			this.AdminPassword = string.Empty;
			this.AdminRemoteConsole = false;
			this.AdminMessageTimeSeconds = 5f;

			this.UseMetaserverBans = false;
			// The DefaultValue attribute repeats this file name as a literal. Keep it in step with
			// LocalBanProvider.DEFAULT_BAN_FILENAME.
			this.BanFile = LocalBanProvider.DEFAULT_BAN_FILENAME;
			#endregion

			#region Appearance
			this.MessageOfTheDay = "Loading.";
			#endregion
			#region Gameplay
			this.MaxPlayers = 8;
			// The list must exist before AddDefaultLevelRotation adds to it. OnDeserialize also
			// reads Count without a null check.
			this.LevelRotation = new List<LevelRotationEntry>();
			if (addDefaultLevelRotation)
				AddDefaultLevelRotation();
			this.BotFill = 4;
			#endregion
			#region Timing and game start
			this.SetupTimeSeconds = 20f;
			this.ResultsTimeSeconds = 10f;
			// Null means a game with no players is never aborted.
			this.AbortTimeSeconds = 90f;
			this.PlayersToStart = 2;
			this.MidgameJoins = true;
			// 300 seconds is five minutes. Null turns off the idle kick in ApplyToServer.
			this.IdleTimeSeconds = 300f;
			this.IdleKickAdmins = false;
			#endregion

			#region Diagnostics
			this.UseEventLog = true;
			this.UseConsoleLog = false;
			// Null disables heartbeat dumps, matching the DefaultValue(null) attribute.
			this.HeartbeatTimeSeconds = null;
			#endregion

			#region Advanced features
			this.EnableChat = true;
			this.EnablePlayerSync = true;
			#endregion

			#region Amazon CloudWatch
			this.CloudWatchEnabled = false;
			this.ReportEC2InstanceID = true;
			this.ReportServerName = true;
			// The int literal 1 converts implicitly to the float property.
			this.CloudWatchMinutes = 1;
			this.AWSAppID = string.Empty;
			this.AWSAppSecret = string.Empty;
			this.AWSRegion = string.Empty;
			#endregion
		}


		/// <summary>
		/// Adds the default levels to this settings object's rotation.
		/// </summary>
		private void AddDefaultLevelRotation()
		{
			// Each built-in level is added only if it resolves by name. When both resolve, the
			// rotation gets two entries in this order.
			var basic = LevelRotationEntry.FromLevelName(NetworkSettings.DEFAULT_LEVEL_NAME);
			if (basic != null)
				this.LevelRotation.Add(basic);
			var mp = LevelRotationEntry.FromLevelName(NetworkSettings.DEFAULT_MULTIPLAYER_LEVEL_NAME);
			if (mp != null)
				this.LevelRotation.Add(mp);
			// The cache fallback runs only when neither built-in name resolves. If the cache is
			// also empty, the rotation stays empty.
			if (basic == null && mp == null)
			{
				// We don't know built-in levels. Use the first known level.
				var lvl = LevelRotationEntry.LevelCache.Levels.FirstOrDefault();
				if (lvl != null)
					this.LevelRotation.Add(LevelRotationEntry.FromLoadableFile(lvl));
			}
		}

		/// <summary>
		/// Called before serialization.
		/// </summary>
		public void OnSerialize()
		{
			// This refresh makes a saved file record the build that wrote it, not the build that
			// last loaded it.
			SettingsVersion = Application.ProductVersion;
		}

		/// <summary>
		/// Called after deserialization is complete and before Deserialize is called.
		/// </summary>
		public void OnDeserialize()
		{
			// Load a default level rotation if not present.
			if (LevelRotation.Count == 0)
				AddDefaultLevelRotation();
		}

		/// <summary>
		/// Applies the settings to the statics that need them.
		/// This doesn't affect the running server.
		/// </summary>
		public void Apply()
		{
			// These are process-wide statics read by other code through Global.Settings. Values
			// already captured by a running server are not changed.
			Global.Settings.NetTCPPort = TCPPort;
			Global.Settings.NetUDPPort = UDPPort;
			Global.Settings.NetExpirePacketsTimeMs = PacketExpireTimeMs;
			Global.Settings.NetServerSyncRate = SyncRate;
			Global.Settings.NetServerPingTimeMs = ClientPingTimeMs;
			Global.Settings.NetServerIdlePingMs = ClientIdlePingTimeMs;
			Global.Settings.NetServerIdleDisconnectMs = ClientIdleDisconnectTimeMs;
			
			// Null values pass through unchanged. A null MaxPlayers means no player limit, and a
			// null DiscoveryPort disables local discovery.
			Global.Settings.NetMaxPlayers = MaxPlayers;
			Global.Settings.NetMidgameJoins = MidgameJoins;
			Global.Settings.NetDiscoveryPort = DiscoveryPort;
			Global.Settings.NetMOTD = MessageOfTheDay;

			IPAddress routeAddr;
			// A blank or unparseable ServerIP leaves DefaultNetworkSettings.ServerIP as it was. A
			// binding from an earlier Apply in the same process is kept rather than reset.
			if (!string.IsNullOrWhiteSpace(ServerIP) && IPAddress.TryParse(ServerIP, out routeAddr))
			{
				DefaultNetworkSettings.ServerIP = routeAddr;
			}

			// One setting drives the TCP receive sleep, the TCP send sleep and the UDP sleep.
			DefaultNetworkSettings.DefaultTCPServerSettings.TCPServer_RecvSleepTime = SleepTimeNetworkMs;
			DefaultNetworkSettings.DefaultTCPServerSettings.TCPServer_SendSleepTime = SleepTimeNetworkMs;
			DefaultNetworkSettings.DefaultUDPServerSettings.UDPServer_SleepTime = SleepTimeNetworkMs;
		}

		/// <summary>
		/// Applies this settings object to the given server. Changes shouldn't
		/// operate while a game is running.
		/// </summary>
		public void ApplyToServer(Yargis.Network.YargisServer server)
		{
			server.AdminPassword = AdminPassword;
			server.AdminRemoteConsole = AdminRemoteConsole;
			server.AdminMessageTime = TimeSpan.FromSeconds(AdminMessageTimeSeconds);
			// A blank GamePassword leaves server.Password untouched, so a password set earlier on
			// the same server object stays in force.
			if (!string.IsNullOrEmpty(GamePassword))
				server.Password = GamePassword;

			// When metaserver bans are off, the server's existing provider is kept.
			if (UseMetaserverBans)
				server.BanProvider = new MetaserverBanProvider { MetaserverAuthToken = MetaserverAuthToken };

			// This check runs after the possible replacement above, so BanFile reaches the server
			// only if the provider in use at this point is a LocalBanProvider.
			if (server.BanProvider is LocalBanProvider)
				((LocalBanProvider)server.BanProvider).BanFile = BanFile;

			// The flag is inverted: EnableChat false restricts chat to admins.
			server.OnlyAdminsChat = !EnableChat;
			server.EnablePlayerSync = EnablePlayerSync;

			// The value is stored in TimeSpan ticks of 100 ns each, so 300 s becomes 3,000,000,000
			// ticks. Values too large for a TimeSpan make FromSeconds throw, and null disables
			// idle kicking.
			if (IdleTimeSeconds != null)
				server.IdleTimeTicks = TimeSpan.FromSeconds(IdleTimeSeconds.Value).Ticks;
			else
				server.IdleTimeTicks = null;
			server.IdleKickAdmins = IdleKickAdmins;
		}
	}
}
