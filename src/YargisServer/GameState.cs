/// <summary>
/// The states of the lobby cycle run by LobbyController.
/// </summary>
internal enum GameState
{
    Lobby,
    /// <summary>
    /// A match is running. The state ends when the session ends or the abort timer runs out.
    /// </summary>
    WaitingForEnd,
    EndMenu,
}
