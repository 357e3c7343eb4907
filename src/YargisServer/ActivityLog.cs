/// <summary>
/// Numeric event log IDs for server messages; Default shares StartStop's value, zero.
/// </summary>
internal enum EventId
{
	StartStop = 0,
	Default = StartStop,
	Error = 1,
	Startup = 2,
	Heartbeat = 3,
	CloudWatchError = 4,
}
