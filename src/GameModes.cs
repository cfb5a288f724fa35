/// <summary>
/// Three game modes, separate from the GameMode enum that GameModeConfig uses.
/// </summary>
public enum GameModes
{
    Rating,
    NotRating,
    VsBots
}
