/*
 * Card definition with Count 9 and AutoUse false; its Use does nothing.
 */
namespace Game_Table.Cards.Shtukovins
{
    public class Resistor : IShtukovina
    {
        public string Title => "Резистор";
        public int Count => 9;
        public string Description => "Разместите в одном ряду с микросхемами. Микросхемы, соединенные резистором, считаются расположенными правильно.";

        public bool AutoUse => false;

        public void Use()
        {
        }
    }
}
