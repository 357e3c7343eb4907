/// <summary>
/// Text shown by the server's console.
/// </summary>
internal static class Text
{
    /// <summary>
    /// Ends with a space and no line break, so any text written after it continues on the same
    /// line.
    /// </summary>
    public const string ServiceUninstalling = "Uninstalling service... ";

    /// <summary>
    /// The key help is split into twelve constants, one per line of text; each key entry starts
    /// with two spaces, which indents it under the heading.
    /// </summary>
    public const string Help_navigation1 = "Keys:";
    public const string Help_navigation2 = "  h  show this help";
    public const string Help_navigation3 = "  q  stop the server and quit";
    public const string Help_navigation4 = "  z  run a line of Lua on the game thread";
    public const string Help_navigation5 = "  s  show the current screen";
    public const string Help_navigation6 = "  i  list the connected clients and the network counters";
    public const string Help_navigation7 = "  l  list the multiplayer levels";
    public const string Help_navigation8 = "  u  show the updates per second";
    public const string Help_navigation9 = "  k  change to a level by its name";
    public const string Help_navigation10 = "  j  begin the match";
    public const string Help_navigation11 = "  a  end the match and return to the lobby";
    public const string Help_navigation12 = "Other keys are ignored.";

    /// <summary>
    /// These messages are complete sentences ending in a period, unlike ServiceUninstalling, which
    /// ends with a trailing space.
    /// </summary>
    public const string Exit = "Stopping the server...";
    public const string ReadServerStateFailed = "Could not read the server's state.";
    public const string BeginMatchFailed = "Could not begin the match.";
    public const string ReturnToLobbyFailed = "Could not return to the lobby.";
}
