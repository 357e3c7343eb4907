/*
 * Publishes the session's total and human player counts to Amazon CloudWatch under the Yargis
 * namespace, at most once per configured number of minutes. The constructor reads the EC2 instance
 * id once, only if the settings ask for it. ReportIfDue is meant to be called repeatedly and
 * returns early until the interval has passed. When it does report, both metrics share one list of
 * optional dimensions: server name and instance id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Amazon;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.Util;
using Yargis;
using YargisServer;

/// <summary>
/// Puts the server's player counts to Amazon CloudWatch at the interval its settings give.
/// </summary>
internal sealed class CloudWatchReporter
{
    private readonly string instanceId;
    private DateTime lastReport = DateTime.MinValue;

    public CloudWatchReporter()
    {
        ServerSettings settings = Game.GetSettings();
        if (settings.ReportEC2InstanceID)
            instanceId = EC2InstanceMetadata.InstanceId;
    }

    private static ServerGame Game => (ServerGame)Global.Game;

    public void ReportIfDue()
    {
        ServerSettings settings = Game.GetSettings();
        // lastReport starts at DateTime.MinValue, so the first call goes through.
        if (DateTime.UtcNow - lastReport < TimeSpan.FromMinutes(settings.CloudWatchMinutes))
            return;
        // Stamped before sending, so a failed send also waits a full interval before the next try.
        lastReport = DateTime.UtcNow;

        var dimensions = new List<Dimension>();
        if (settings.ReportServerName)
            dimensions.Add(new Dimension { Name = "ServerName", Value = settings.ServerName });
        if (instanceId != null)
            dimensions.Add(new Dimension { Name = "InstanceId", Value = instanceId });

        var request = new PutMetricDataRequest { Namespace = "Yargis" };
        request.MetricData.Add(new MetricDatum { MetricName = "Players", Unit = StandardUnit.Count, Value = Game.Session.Players.Count, Dimensions = dimensions });
        request.MetricData.Add(new MetricDatum { MetricName = "HumanPlayers", Unit = StandardUnit.Count, Value = Game.Session.Players.HumanCount, Dimensions = dimensions });
        try
        {
            // A new client is built for each report, from the current settings.
            new AmazonCloudWatchClient(settings.AWSAppID, settings.AWSAppSecret, RegionEndpoint.GetBySystemName(settings.AWSRegion)).PutMetricData(request);
        }
        catch (Exception ex)
        {
            // Failures are only logged and never rethrown, so a CloudWatch outage cannot break the
            // caller.
            Game.Log("CloudWatch report failed: " + ex.Message, EventLogEntryType.Error, EventId.CloudWatchError);
        }
    }
}
