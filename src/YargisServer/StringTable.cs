/*
 * Maps fixed integer ids to message strings, some of them format strings. LookupString throws
 * KeyNotFoundException for an id not in the table.
 */
using System.Collections.Generic;

/// <summary>
/// The server's localized strings, by id.
/// </summary>
internal static class StringTable
{
    private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
    {
        { -186707395, "The server failed to start: {0}" },
        { -186706899, "A bot has joined: " },
        { -186706875, "Making room for a player." },
        { -186706857, "You were removed to make room for a player." },
    };

    public static string LookupString(int id)
    {
        return strings[id];
    }
}
