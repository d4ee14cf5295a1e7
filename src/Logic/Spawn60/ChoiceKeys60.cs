/*
 * Maps key names to window actions; Names lists the ten keys that Of recognises, and any other
 * name maps to None.
 */
namespace ZaltaVel.Logic.Spawn60
{
    public static class ChoiceKeys60
    {
        public static readonly string[] Names =
        {
            "LeftArrow", "UpArrow", "RightArrow", "DownArrow", "Tab",
            "Alpha1", "Alpha2", "Alpha3", "Alpha4", "Return"
        };

        public static ChoiceKey60 Of(string keyName, bool shift)
        {
            switch (keyName)
            {
                case "LeftArrow":
                case "UpArrow": return ChoiceKey60.Prev;
                case "DownArrow":
                case "RightArrow": return ChoiceKey60.Next;
                // Tab moves forward and Shift+Tab moves back; the shift flag only matters for Tab.
                case "Tab": return shift ? ChoiceKey60.Prev : ChoiceKey60.Next;
                case "Alpha1": return ChoiceKey60.Pick1;
                case "Alpha2": return ChoiceKey60.Pick2;
                case "Alpha3": return ChoiceKey60.Pick3;
                case "Alpha4": return ChoiceKey60.Pick4;
                case "Return": return ChoiceKey60.Confirm;
                default: return ChoiceKey60.None;
            }
        }
    }
}
