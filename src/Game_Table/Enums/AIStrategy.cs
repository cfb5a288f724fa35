/*
 * Bot difficulty levels; GameModeConfig stores the chosen one and defaults to Easy.
 */
namespace Game_Table.Enums
{
    public enum AIStrategy
    {
        Easy,
        Hard
    }
}
