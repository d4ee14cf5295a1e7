using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// How the two sides agree on the layouts, and nothing else. No platform type and no game type.
    ///
    /// The protocol, on three rpcs:
    ///
    ///  * <see cref="RpcManifest"/>: the server to a client. Generation, then name → hash.
    ///  * <see cref="RpcNeed"/>: the client to the server, the names whose hash she holds does not match the current manifest.
    ///  * <see cref="RpcContent"/>: the server to the client, one per layout asked for: the generation, the name, the hash, whether the body came packed, and the body.
    ///
    /// The body crosses as a byte array, flagged when it was packed, which is what this class packs and unpacks.
    /// </summary>
    public static class LayoutSync47
    {
        /// <summary>
        /// Both sides register these exact names. Changing one breaks agreement with peers running
        /// the other name.
        /// </summary>
        public const string RpcManifest = "VG_Layouts47_Manifest"
            , RpcNeed = "VG_Layouts47_Need"
            , RpcContent = "VG_Layouts47_Content";
        public static readonly string[] Rpcs = { RpcManifest, RpcNeed, RpcContent };

        /// <summary>Above this the body crosses packed; a shorter body is sent as it stands.</summary>
        public const int CompressFrom = 2 * 1024;

        public const float AskAgainSeconds = 5f;

        public const float NeedCooldownSeconds = 1f;

        /// <summary>A need names at most this many layouts.</summary>
        public const int MaxNamesPerNeed = 256;

        /// <summary>A body longer than this, packed or unpacked, is refused.</summary>
        public const int MaxBody = 8 * 1024 * 1024;

        /// <summary>Which of the manifest's layouts this client is not in sync with: a hash it does not hold at all or one it holds that the server's is not.</summary>
        public static List<string> Needed(IList<KeyValuePair<string, string>> manifest, Func<string, string> localHash)
        {
            var list = new List<string>();
            if (manifest == null)
            {
                return list;
            }

            foreach (var item in manifest)
            {
                // A name held nowhere gives null, which differs from any announced hash, so it is
                // asked for.
                if (localHash(item.Key) != item.Value)
                {
                    list.Add(item.Key);
                }
            }

            return list;
        }

        /// <summary>The body as it is to cross the rpc; gzip marks that it came packed and that <see cref="Unpack"/> is needed on the other side.</summary>
        public static byte[] Pack(string canonicalJson, out bool gzip)
        {
            // UTF-8 without a BOM, the same encoding Unpack decodes with, so the bytes and the
            // text hash agree.
            var bytes = new UTF8Encoding(false).GetBytes(canonicalJson ?? "");
            // Strictly greater: a body of exactly 2048 bytes crosses unpacked.
            gzip = bytes.Length > CompressFrom;
            if (!gzip)
            {
                return bytes;
            }

            using (var output = new MemoryStream())
            {
                // leaveOpen keeps output readable after gz is disposed. Disposing gz writes the
                // gzip trailer, so ToArray must come after this block.
                using (var gz = new GZipStream(output, CompressionMode.Compress, true))
                {
                    gz.Write(bytes, 0, bytes.Length);
                }

                return output.ToArray();
            }
        }

        /// <summary>The body received as the JSON text; null when it cannot be read or is longer than <see cref="MaxBody"/>.</summary>
        public static string Unpack(byte[] body, bool gzip)
        {
            // This bounds the bytes as they arrived, packed or not, before any work is done.
            if (body == null || body.Length > MaxBody)
            {
                return null;
            }

            try
            {
                if (!gzip)
                {
                    return new UTF8Encoding(false).GetString(body);
                }

                using (var input = new MemoryStream(body))
                using (var gz = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[1 << 14];
                    int read;
                    while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        // Checked per 16 KiB chunk, so a body that inflates past the limit stops
                        // at most one chunk over it instead of being inflated whole.
                        if (output.Length > MaxBody)
                        {
                            return null;
                        }
                    }

                    return new UTF8Encoding(false).GetString(output.ToArray());
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The layout a received body holds, when its name and hash match what was announced and the manifest's hash; null with the reason in problems otherwise.</summary>
        public static LayoutFile47 Accept(string name, string announcedHash, string manifestHash, string text, List<string> problems)
        {
            // The manifest check comes first. A name missing from the manifest has a null
            // manifestHash and is refused here.
            if (string.IsNullOrEmpty(announcedHash) || announcedHash != manifestHash)
            {
                problems.Add("not in the server's manifest with this hash");
                return null;
            }

            if (text == null)
            {
                problems.Add("the body could not be unpacked");
                return null;
            }

            var layout = LayoutJson47.Read(text, problems);
            if (layout == null)
            {
                return null;
            }

            if (layout.Name != name)
            {
                problems.Add("the body is layout '" + layout.Name + "', not '" + name + "'");
                return null;
            }

            // The parsed layout is hashed again rather than trusting the announced hash, so a body
            // whose text differs from what it claims is refused.
            var hash = LayoutJson47.Hash(layout);
            if (hash != announcedHash)
            {
                problems.Add("hash " + LayoutJson47.Short(hash) + " is not the announced " + LayoutJson47.Short(announcedHash));
                return null;
            }

            return layout;
        }
    }
}
