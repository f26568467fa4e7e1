namespace BelviFen
{
    /// <summary>
    /// None is the zero value, so an unset ClientInitialization field reads as None.
    /// </summary>
    public enum ClientInitialization
    {
        None,
        Connecting,
        Connected,
        Downloading, //Downloading the game state
        Downloaded, //Downloaded the game state
        CatchingUp, //Loading game state and fast forwarding the simulation
        Ready //In Game and ready to play
    }
}
