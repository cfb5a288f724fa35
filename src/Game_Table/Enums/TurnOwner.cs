/*
 * Whose turn it is: the player is 0, and the four enemies take the values 1 to 4.
 */
namespace Game_Table.Enums
{
    public enum TurnOwner
    {
        Player = 0,
        Enemy1,
        Enemy2,
        Enemy3,
        Enemy4
    }
}
