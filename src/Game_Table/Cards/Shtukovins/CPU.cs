/*
 * Card definition with Count 6 and AutoUse true; its Use adds one active CPU to ShtukovinaEffects.
 */
namespace Game_Table.Cards.Shtukovins
{
    public class CPU : IShtukovina
    {
        public string Title => "Процессор";
        public int Count => 6;
        public string Description =>
            "Использованный процессор заставляет вас собирать на +1 микросхему больше. Если процессоров 2, нужно собрать 7 карт.";

        public bool AutoUse => true;

        public void Use()
        {
            ShtukovinaEffects.RegisterCpu();
        }
    }
}
