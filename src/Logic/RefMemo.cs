namespace ZaltaVel.Logic
{
    // A one-slot memo keyed by reference identity: TryGet is true only when
    // BOTH inputs are the SAME references as the last Set. It suits caches of
    // pure functions whose inputs are immutable.
public sealed class RefMemo<TA, TB, TValue> where TA : class where TB : class
    {
        private TA _a;
        private TB _b;
        private TValue _value;
        private bool _has;

        /// <summary>
        /// Equal strings that are separate instances miss. Nothing hits before the first Set.
        /// </summary>
        public bool TryGet(TA a, TB b, out TValue value)
        {
            if (_has && ReferenceEquals(a, _a) && ReferenceEquals(b, _b))
            {
                value = _value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        /// <summary>Store-and-return in one call.</summary>
        public TValue Set(TA a, TB b, TValue value)
        {
            // The single slot is overwritten, so the previous entry is lost.
            _a = a;
            _b = b;
            _value = value;
            _has = true;
            return value;
        }

        public void Clear()
        {
            // References are dropped so the cached objects can be collected.
            _a = null;
            _b = null;
            _value = default(TValue);
            _has = false;
        }
    }

    /// <summary>
    /// Per-process cache of the last sender scope parse, by text reference.
    /// </summary>
    public static class SenderScopeMemo
    {
        private static readonly RefMemo<string, string, SenderScope> Memo =
            new RefMemo<string, string, SenderScope>();

        public static SenderScope Of(string text)
        {
            SenderScope found;
            // The second key is always null, so only the text reference decides. A text built anew
            // parses again even with identical content.
            return Memo.TryGet(text, null, out found) ? found : Memo.Set(text, null, Sender22.ParseScope(text));
        }

        public static void Clear()
        {
            Memo.Clear();
        }
    }
}
