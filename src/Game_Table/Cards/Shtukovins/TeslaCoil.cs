/*
 * A gadget of which the deck holds three copies; it is not auto-used and Use does nothing, while
 * online a successful check reads HasTeslaCoil.
 */
namespace Game_Table.Cards.Shtukovins
{
    public class TeslaCoil : IShtukovina
    {
        public string Title => "Катушка Тесла";
        public int Count => 3;
        public string Description => "Если при включении вашей машины времени не было обнаружено ошибок, соперники сбрасывают все свои микросхемы. Катушку в этом случае вы не сбрасываете.";

        public bool AutoUse => false;

        public void Use()
        {
        }
    }
}
