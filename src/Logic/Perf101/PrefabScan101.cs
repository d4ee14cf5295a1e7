using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Perf101
{
    // P-VAMP-101: collects the objects of the wanted prefab hashes sector by sector, a
    // bounded amount of work per call so a frame's budget holds. Objects no longer valid
    // when the scan finishes are dropped.
    public static class PrefabScan101
    {
        public const int SectorsPerCall = 400;

        // Every wanted hash's objects over the whole area in one go.
        public static List<T>[] All<T, TA>(TA access, List<T>[] sectors,
            IEnumerable<List<T>> portals, int[] hashes) where TA : struct, IPrefabAccess101<T>
        {
            // One list per hash, in the order of hashes.
            List<T>[] lists = new List<T>[hashes.Length];
            for (int i = 0; i < lists.Length; i++) { lists[i] = new List<T>(); }
            // An empty array has no sectors to scan, so it returns the empty lists at once.
            if (sectors == null || sectors.Length == 0) { return lists; }
            int i0 = 0;
            // Runs every step back to back, so this call keeps no frame budget.
            while (!Step(access, sectors, portals, hashes, lists, ref i0)) { }
            return lists;
        }

        // One call's work of a resumable scan into the lists the caller keeps between
        // calls: index is the caller's position across the calls, portals run after the
        // last sector, and invalid objects are pruned once at the end. True once finished.
        public static bool Step<T, TA>(TA access, List<T>[] sectors,
            IEnumerable<List<T>> portals, int[] hashes, List<T>[] lists,
            ref int index) where TA : struct, IPrefabAccess101<T>
        {
            if (index >= sectors.Length)
            {
                if (portals != null)
                {
                    foreach (List<T> p in portals)
                    {
                        if (p != null) { AddMatches(access, p, hashes, lists); }
                    }
                }
                // Invalid objects are pruned once here, not as they are found.
                foreach (List<T> l in lists) { l.RemoveAll(x => !access.Valid(x)); }
                return true;
            }
            int done = 0;
            while (index < sectors.Length)
            {
                List<T> list = sectors[index];
                if (list != null)
                {
                    AddMatches(access, list, hashes, lists);
                    if (++done > SectorsPerCall) { index++; break; }
                }
                index++;
            }
            return false;
        }

        private static void AddMatches<T, TA>(TA access, List<T> list, int[] hashes,
            List<T>[] lists) where TA : struct, IPrefabAccess101<T>
        {
            int n = list.Count, w = hashes.Length;
            // A single hash needs no mask, only one compare per object.
            if (w == 1)
            {
                int h = hashes[0];
                List<T> l = lists[0];
                for (int i = 0; i < n; i++)
                {
                    T o = list[i];
                    if (access.Prefab(o) == h) { l.Add(o); }
                }
                return;
            }
            ulong mask = Mask(hashes);
            for (int i = 0; i < n; i++)
            {
                T o = list[i];
                int h = access.Prefab(o);
                // The mask holds one bit per low six bits of a hash. A set bit only means "maybe",
                // and the exact compare below decides. A hash listed twice fills both lists.
                if ((mask >> (h & 63) & 1UL) != 0)
                {
                    for (int k = 0; k < w; k++)
                    {
                        if (hashes[k] == h) { lists[k].Add(o); }
                    }
                }
            }
        }

        public static ulong Mask(int[] hashes)
        {
            ulong m = 0;
            // h & 63 keeps the shift in 0..63, negative hashes included.
            foreach (int h in hashes) { m |= 1UL << (h & 63); }
            return m;
        }

        // The same pass over ONE wanted hash, appending the matches to the caller's
        // list. True once the whole area has been visited.
        public static bool VanillaStep<T, TA>(TA access, List<T>[] sectors,
            IEnumerable<List<T>> portals, int hash, List<T> zdos, ref int index)
            where TA : struct, IPrefabAccess101<T>
        {
            if (index >= sectors.Length)
            {
                if (portals != null)
                {
                    foreach (List<T> p in portals)
                    {
                        foreach (T o in p) { if (access.Prefab(o) == hash) { zdos.Add(o); } }
                    }
                }
                // Prunes the caller's whole list, earlier entries included.
                zdos.RemoveAll(x => !access.Valid(x));
                return true;
            }
            int done = 0;
            while (index < sectors.Length)
            {
                List<T> list = sectors[index];
                if (list != null)
                {
                    foreach (T o in list) { if (access.Prefab(o) == hash) { zdos.Add(o); } }
                    if (++done > SectorsPerCall) { index++; break; }
                }
                index++;
            }
            return false;
        }
    }

    // P-VAMP-101: remembers the value last made from a text, so the same text again
    // makes nothing new.
    public sealed class TextMemo101<T> where T : class
    {
        private string _text; private T _value;

        public int Made { get; private set; }

        public T Get(string text, Func<string, T> make)
        {
            // A null value is never cached, so make runs again each time it returns null.
            if (_value != null && string.Equals(text, _text, StringComparison.Ordinal)) { return _value; }
            _value = make(text);
            _text = text;
            Made++;
            return _value;
        }

        /// <summary>
        /// Made is left alone, and the next Get always calls make.
        /// </summary>
        public void Clear() { _text = null; _value = null; }
    }
}
