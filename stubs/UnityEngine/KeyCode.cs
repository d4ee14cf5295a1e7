// Stand-in for the Unity engine: KeyCode, the keys src/ names (by name and in its key lists).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        BackQuote = 96,
        E = 101,
        H = 104,
        N = 110,
        Q = 113,
        Y = 121,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        F3 = 284,
        F9 = 290,
        RightShift = 303,
        LeftShift = 304
    }
}
