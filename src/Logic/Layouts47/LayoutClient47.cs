using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// A client's view of the server's layouts. No game, no Unity: the caller owns the rpcs and timers, this owns what the numbers mean.
    ///
    /// A join: <see cref="OnManifest"/> with the server's layout names and hashes returns the names to ask for. <see cref="InSync"/> is whether what this client holds
    /// for a name is what the server's manifest says it should be.
    ///
    /// On leaving a server: <see cref="Reset"/>; nothing received from it is kept.
    /// </summary>
    public sealed class LayoutClient47
    {
        /// <summary>The manifest this client is working on: the server's layout name → hash; null until one arrives.</summary>
        public List<KeyValuePair<string, string>> Manifest;
        /// <summary>
        /// -1 until a manifest arrives. OnContent refuses content stamped with any other
        /// generation, so replies to an older manifest are dropped.
        /// </summary>
        public int Generation = -1;
        public readonly Dictionary<string, LayoutFile47> Received = new Dictionary<string, LayoutFile47>(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ReceivedHash = new Dictionary<string, string>(StringComparer.Ordinal);
        public int BytesReceived, LayoutsReceived;

        public bool HasManifest { get { return Manifest != null; } }

        public string ManifestHash(string name)
        {
            if (Manifest != null)
            {
                // Linear search. If a name appears twice, the first entry wins.
                foreach (var item in Manifest)
                {
                    if (item.Key == name)
                    {
                        return item.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>The hash of the layout she holds for a name: the received one, else the one she had on disk.</summary>
        public string HashFor(string name, LayoutSet47 local)
        {
            string h;
            // A received layout shadows the one on disk, even when the disk one would match.
            return ReceivedHash.TryGetValue(name, out h) ? h : (local != null ? local.HashOf(name) : null);
        }

        /// <summary>The layout she holds for a name when it is in sync with the manifest, received or from disk; null otherwise.</summary>
        public LayoutFile47 LayoutFor(string name, LayoutSet47 local)
        {
            if (!InSync(name, local))
            {
                return null;
            }

            LayoutFile47 f;
            return Received.TryGetValue(name, out f) ? f : (local != null ? local.Get(name) : null);
        }

        /// <summary>Whether the layout she holds for a name is the one the server's manifest says it should be.</summary>
        public bool InSync(string name, LayoutSet47 local)
        {
            if (Manifest == null)
            {
                return false;
            }

            var wanted = ManifestHash(name);
            // A name not in the manifest is never in sync, even when held locally.
            return wanted != null && HashFor(name, local) == wanted;
        }

        /// <summary>Every layout of the manifest is held at the manifest's hash.</summary>
        public bool AllInSync(LayoutSet47 local)
        {
            if (Manifest == null)
            {
                return false;
            }

            foreach (var item in Manifest)
            {
                if (HashFor(item.Key, local) != item.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A manifest arrived. A received layout whose hash is not the new manifest's is dropped. Returns the names to ask for.
        /// </summary>
        public List<string> OnManifest(int generation, List<KeyValuePair<string, string>> manifest, LayoutSet47 local)
        {
            Generation = generation;
            // A null manifest becomes empty: HasManifest and AllInSync are then true and nothing
            // is asked for.
            Manifest = manifest ?? new List<KeyValuePair<string, string>>();
            var stale = new List<string>();
            // Names are collected first because removing while enumerating Keys would throw.
            foreach (var name in Received.Keys)
            {
                if (ManifestHash(name) != ReceivedHash[name])
                {
                    stale.Add(name);
                }
            }

            foreach (var name in stale)
            {
                Received.Remove(name);
                ReceivedHash.Remove(name);
            }

            // Runs after the stale ones are dropped, so those names fall back to the disk hash and
            // are asked for only if that differs too.
            return LayoutSync47.Needed(Manifest, name => HashFor(name, local));
        }

        /// <summary>A layout arrived for the current generation; it is held when it is in the manifest at the hash it says, else the reason goes to problems.</summary>
        public bool OnContent(int generation, string name, string hash, bool gzip, byte[] body, List<string> problems)
        {
            if (Manifest == null || generation != Generation)
            {
                problems.Add("not for the current manifest");
                return false;
            }

            var layout = LayoutSync47.Accept(name, hash, ManifestHash(name), LayoutSync47.Unpack(body, gzip), problems);
            if (layout == null)
            {
                return false;
            }

            Received[name] = layout;
            ReceivedHash[name] = hash;
            // Counts bytes as they crossed, packed size when packed.
            BytesReceived += body != null ? body.Length : 0;
            LayoutsReceived++;
            return true;
        }

        /// <summary>No server: no manifest, nothing received.</summary>
        public void Reset()
        {
            Generation = -1;
            Manifest = null;
            Received.Clear();
            ReceivedHash.Clear();
            BytesReceived = 0;
            LayoutsReceived = 0;
        }
    }
}
