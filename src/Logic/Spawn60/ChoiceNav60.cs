using System.Collections.Generic;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>
    /// Keeps the keyboard selection over a row of cards. The constructor copies the flags for which
    /// cards can be selected and which can be confirmed. The selection starts on the preferred card
    /// if it is selectable, otherwise on the first selectable card, otherwise -1. Move wraps around
    /// and skips cards that cannot be picked, and Apply turns key actions into moves.
    /// </summary>
    public sealed class ChoiceNav60
    {
        private readonly bool[] _ok;
        private readonly bool[] _confirm;
        public int Selected { get; private set; } = -1;
        public int Count { get { return _ok.Length; } }

        public ChoiceNav60(IList<bool> selectable, int preferred = -1)
            : this(selectable, selectable, preferred)
        {
        }

        public ChoiceNav60(IList<bool> selectable, IList<bool> confirmable, int preferred = -1)
        {
            // The flags are copied into arrays, so later edits to the passed lists have no effect;
            // a null selectable list gives zero cards.
            _ok = new bool[selectable != null ? selectable.Count : 0];
            _confirm = new bool[_ok.Length];
            for (var i = 0; i < _ok.Length; i++)
            {
                _ok[i] = selectable[i];
                // A card is confirmable only if it is also selectable; entries missing from a
                // shorter or null confirmable list count as false.
                _confirm[i] = _ok[i] && confirmable != null && i < confirmable.Count && confirmable[i];
            }
            if (!Select(preferred))
                for (var i = 0; i < _ok.Length; i++) if (_ok[i]) { Selected = i; break; }
        }

        public bool CanPick(int i) { return i >= 0 && i < _ok.Length && _ok[i]; }
        public bool Select(int i) { if (!CanPick(i)) return false; Selected = i; return true; }
        public bool CanConfirm(int i) { return CanPick(i) && _confirm[i]; }
        public bool CanConfirmSelected { get { return CanConfirm(Selected); } }

        public void Move(int step)
        {
            int n = _ok.Length;
            // With no selectable card, Selected stays -1 and movement does nothing.
            if (n == 0 || Selected < 0) return;
            int dir = step < 0 ? -1 : 1;
            for (int k = 1; k <= n; k++)
            {
                // The double modulo keeps the index non-negative: with n=4, Selected=0 and dir=-1,
                // ((-1%4)+4)%4 gives 3. The last step, k=n, lands on the current card, so a lone
                // selectable card stays selected.
                int i = (((Selected + dir * k) % n) + n) % n;
                if (_ok[i]) { Selected = i; return; }
            }
        }

        /// <returns>true = Confirm pressed on a pickable card.</returns>
        public bool Apply(ChoiceKey60 key)
        {
            switch (key)
            {
                case ChoiceKey60.Prev: Move(-1); return false;
                case ChoiceKey60.Next: Move(+1); return false;
                // Pick keys do nothing when that card is out of range or not selectable.
                case ChoiceKey60.Pick1: Select(0); return false;
                case ChoiceKey60.Pick2: Select(1); return false;
                case ChoiceKey60.Pick3: Select(2); return false;
                case ChoiceKey60.Pick4: Select(3); return false;
                // Confirm never changes the selection; it reports true only when the selected card
                // is confirmable.
                case ChoiceKey60.Confirm: return CanConfirmSelected;
                default: return false;
            }
        }
    }
}
