/*
 * Lists four resistance types; Sun, value 0, is the default.
 */
namespace ZaltaVel.Logic
{
    public enum ResistType
    {
        Sun,
        Garlic,
        Silver,
        Holy
    }
}
