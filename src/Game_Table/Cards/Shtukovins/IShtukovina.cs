/*
 * Contract for a special card: title, description, count, an auto-use flag and a Use action.
 */
namespace Game_Table.Cards.Shtukovins
{
    public interface IShtukovina
    {
        string Title { get; }
        int Count { get; }
        string Description { get; }
        bool AutoUse { get; }

        void Use();
    }
}
