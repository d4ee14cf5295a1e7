/*
 * Tracks outstanding aim requests, keyed by integer token. Add first purges any entry from the
 * same sender and any entry older than 60 seconds, then issues a new token, so Add never leaves a
 * sender with more than one pending entry. Peek reads an entry without removing it, while Take
 * removes and returns it. Both return null for an unknown token.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Layouts47;

public sealed class PendingAims47
{
    public sealed class Entry
    {
        public int Token;

        public long Sender;

        public string Name;

        public double At;
    }

    private readonly Dictionary<int, Entry> _byToken = new Dictionary<int, Entry>();

    private int _next = 1;

    public int Count => _byToken.Count;

    public int Add(long sender, string name, double now)
    {
        foreach (KeyValuePair<int, Entry> item in _byToken.Where((KeyValuePair<int, Entry> kv) => kv.Value.Sender == sender || now - kv.Value.At > 60.0).ToList())
        {
            _byToken.Remove(item.Key);
        }
        int num = _next++;
        // The counter wraps to 1 before it reaches int.MaxValue, so issued tokens stay positive
        // and never overflow.
        if (_next == int.MaxValue)
        {
            _next = 1;
        }
        _byToken[num] = new Entry
        {
            Token = num,
            Sender = sender,
            Name = name,
            At = now
        };
        return num;
    }

    public Entry Peek(int token)
    {
        if (!_byToken.TryGetValue(token, out var value))
        {
            return null;
        }
        return value;
    }

    public Entry Take(int token)
    {
        if (!_byToken.TryGetValue(token, out var value))
        {
            return null;
        }
        _byToken.Remove(token);
        return value;
    }
}
