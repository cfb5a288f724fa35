using Game_Table.Player;

namespace Game_Table.Cards.Shtukovins
{
    /// <summary>
    /// Auto-used gadget; after its animation the player discards one hand card of their choice.
    /// </summary>
    public class Transistor : IShtukovina
    {
        public string Title => "Транзистор";
        public int Count => 6;
        public string Description => "Срабатывает сразу: выберите одну из своих микросхем и сбросьте её. После этого ход переходит к следующему игроку.";

        public bool AutoUse => true;

        public void Use()
        {
        }

        public static void StartAfterAutoUse(PlayerDeck playerDeck)
        {
        }
    }
}
