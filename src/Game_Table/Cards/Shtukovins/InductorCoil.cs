/*
 * Card definition with Count 9 and AutoUse false; its Use changes no state.
 */
namespace Game_Table.Cards.Shtukovins
{
    public class InductorCoil : IShtukovina
    {
        public string Title => "Катушка";
        public int Count => 9;
        public string Description => "Если при включении вашей машины времени не было обнаружено ошибок, соперники сбрасывают по одной микросхеме на свой выбор. Катушку в этом случае вы не сбрасываете.";

        public bool AutoUse => false;

        public void Use()
        {
        }
    }
}
