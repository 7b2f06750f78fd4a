/// <summary>
/// Backend operation codes; Handshake is 1 and PollTime 2 (Messages.cs).
/// </summary>
public enum GameOperation
{
    RaceFinished = 3
}
