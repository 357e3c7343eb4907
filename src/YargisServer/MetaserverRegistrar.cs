/*
 * Re-registers the server with the metaserver, at most once per configured number of seconds, and
 * not at all when disabled. lastAttempt advances on every attempt, failed or not, while
 * lastSuccess moves only when Register returns true. GetLastSuccess therefore gives the last
 * accepted registration, or DateTime.MinValue if none.
 */
using System;
using Yargis;
using Yargis.Network;
using YargisServer;

/// <summary>
/// Registers the server with the metaserver at the interval its settings give.
/// </summary>
internal sealed class MetaserverRegistrar
{
    private DateTime lastAttempt = DateTime.MinValue;
    private DateTime lastSuccess = DateTime.MinValue;

    public void TryRegisterMetaserver()
    {
        var game = (ServerGame)Global.Game;
        ServerSettings settings = game.GetSettings();
        if (!settings.MetaserverEnabled || DateTime.UtcNow - lastAttempt < TimeSpan.FromSeconds(settings.MetaserverRegisterFrequencySeconds))
            return;

        lastAttempt = DateTime.UtcNow;
        if (MetaserverClient.Register(Global.Network.Server, settings.ServerName, settings.TCPPort, game.Session.Players.Count,
                settings.MaxPlayers, !string.IsNullOrEmpty(settings.GamePassword), settings.MetaserverAuthToken))
            lastSuccess = lastAttempt;
    }

    public DateTime GetLastSuccess()
    {
        return lastSuccess;
    }
}
