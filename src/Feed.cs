/*
 * Checks a signed update document and turns it into a manifest of files and their chunks. Verify
 * reads the envelope, finds the matching public key in BuildInfo.Keys, checks the RSA signature
 * over the payload text, and only then parses that text and validates its fields. File paths are
 * checked with SafePath, and the version with Compare and ParseVersion. Any failure throws
 * InvalidDataException with a short code instead of returning a partial manifest. Hex and HashFile
 * produce lowercase SHA-256 strings in the same 64-character form that the manifest carries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroNix.WebSetup
{
    /// <summary>One file's chunk, in order.</summary>
    sealed class Chunk
    {
        public string Sha;
        public int    Size;
    }

    sealed class FileEntry
    {
        public string       Path;
        public string       Sha;
        public long         Size;
        /// <summary>
        /// Verify fills this in manifest order, and the chunk sizes must add up exactly to Size.
        /// </summary>
        public List<Chunk>  Chunks = new List<Chunk>();
    }

    sealed class Manifest
    {
        public string        Version;
        /// <summary>
        /// Sum of every accepted file's Size, added as each entry passes validation.
        /// </summary>
        public long          TotalSize;
        public List<FileEntry> Files = new List<FileEntry>();
    }

    /// <summary>
    /// The public update feed and its document contract.
    /// </summary>
    static class Feed
    {
        public const string Production = "https://game-downloads.example/downloads/unity/stable/";

        const string Channel  = "unity-stable";
        const string Platform = "win32-x64";
        /// <summary>
        /// Upper bound per chunk: 4 MiB, or 4194304 bytes. This bound is also why Chunk.Size can
        /// safely be an int.
        /// </summary>
        const int    MaxChunk = 4 * 1024 * 1024;

        /// <summary>
        /// Returns null when the dictionary is null, the key is absent or the value is not a
        /// string, so callers need only one null check.
        /// </summary>
        static string Str(Dictionary<string, object> d, string name)
        {
            object v;
            return d != null && d.TryGetValue(name, out v) ? v as string : null;
        }

        static long Num(Dictionary<string, object> d, string name, long fallback)
        {
            object v;
            // Strings and booleans are refused rather than converted, so "5" or true yield the
            // fallback, while JSON numbers pass through to conversion.
            if (d == null || !d.TryGetValue(name, out v) || v == null || v is string || v is bool)
            {
                return fallback;
            }
            try
            {
                // Conversion failures such as overflow fall through to the fallback.
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Verifies the RSA-SHA256 signature over the payload and translates it into a
        /// manifest. Each failure has its own code so a broken publish is obvious.
        /// </summary>
        public static Manifest Verify(string envelopeJson, long nowMs)
        {
            // The same serializer parses both the envelope and, later, the payload.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 };
            var outer = json.DeserializeObject(envelopeJson) as Dictionary<string, object>;
            var keyId        = Str(outer, "keyId");
            var payloadJson  = Str(outer, "payload");
            var signatureB64 = Str(outer, "signature");

            string[] key = null;
            // Each key is an array of id, base64 modulus and base64 exponent. If ids repeat, the
            // last match wins.
            foreach (var k in BuildInfo.Keys)
            {
                if (k[0] == keyId)
                {
                    key = k;
                }
            }
            // A null envelope or any missing field leaves a null here, so all of these cases end
            // in UPDATE_KEY before the key is used.
            if (keyId == null || payloadJson == null || signatureB64 == null || key == null)
            {
                throw new InvalidDataException("UPDATE_KEY");
            }

            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus  = Convert.FromBase64String(key[1]),
                    Exponent = Convert.FromBase64String(key[2])
                });

                byte[] hash;
                using (var sha = SHA256.Create())
                {
                    // The hash covers the payload string exactly as it arrived, before any
                    // parsing, so re-encoding the JSON would break the signature.
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes(payloadJson));
                }
                if (!rsa.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"),
                        Convert.FromBase64String(signatureB64)))
                {
                    throw new InvalidDataException("UPDATE_SIGNATURE");
                }
            }

            // The payload is parsed only after the signature has held.
            var p = json.DeserializeObject(payloadJson) as Dictionary<string, object>;
            var m = new Manifest { Version = Str(p, "version") };
            // The version must parse and be above 0.0.0. An unparsable version becomes -1.0.0 and
            // fails here.
            if (Num(p, "schemaVersion", 0) != 1 || Str(p, "channel") != Channel ||
                Str(p, "platform") != Platform || Compare(m.Version, "0.0.0") <= 0)
            {
                throw new InvalidDataException("UPDATE_MANIFEST");
            }
            // An expired document is refused even though its signature checks out.
            if (Num(p, "expiresAt", 0) <= nowMs)
            {
                throw new InvalidDataException("UPDATE_EXPIRED");
            }

            object rawFiles;
            p.TryGetValue("files", out rawFiles);
            // A missing or non-array files value is treated as empty and is then caught by the
            // count check below.
            foreach (var rf in rawFiles as object[] ?? new object[0])
            {
                var f = rf as Dictionary<string, object>;
                var entry = new FileEntry { Path = Str(f, "path"), Sha = Str(f, "sha256"), Size = Num(f, "size", -1) };
                // A non-object entry gives a null f, which makes Path null so SafePath rejects it
                // before f is used again.
                if (!SafePath(entry.Path) || entry.Sha == null || entry.Sha.Length != 64 || entry.Size < 0)
                {
                    throw new InvalidDataException("UPDATE_MANIFEST");
                }
                object rawChunks;
                f.TryGetValue("chunks", out rawChunks);
                long sum = 0;
                // Each chunk is an array of [sha, size]. Any elements after the second are
                // ignored.
                foreach (var rc in rawChunks as object[] ?? new object[0])
                {
                    var t = rc as object[];
                    if (t == null || t.Length < 2)
                    {
                        throw new InvalidDataException("UPDATE_MANIFEST");
                    }
                    var sha = t[0] as string;
                    long size;
                    try
                    {
                        // Unlike Num, this accepts numeric strings. Unconvertible values become -1
                        // and are rejected just below.
                        size = Convert.ToInt64(t[1], CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        size = -1;
                    }
                    if (sha == null || sha.Length != 64 || size <= 0 || size > MaxChunk)
                    {
                        throw new InvalidDataException("UPDATE_MANIFEST");
                    }
                    entry.Chunks.Add(new Chunk { Sha = sha, Size = (int)size });
                    sum += size;
                }
                // Example: chunks of 4194304 and 1000 bytes require a file size of 4195304. A
                // zero-size file with no chunks passes.
                if (sum != entry.Size)
                {
                    throw new InvalidDataException("UPDATE_MANIFEST");
                }
                m.Files.Add(entry);
                m.TotalSize += entry.Size;
            }
            if (m.Files.Count == 0)
            {
                throw new InvalidDataException("UPDATE_MANIFEST");
            }

            return m;
        }

        /// <summary>
        /// Accepts only relative paths with forward slashes, at most 260 characters, containing no
        /// empty, "." or ".." segment. So "a/b.dll" passes, while "a//b", "a/" and "../x" fail.
        /// </summary>
        public static bool SafePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 260 ||
                path.StartsWith("/") || path.Contains("\\") || path.Contains(":"))
            {
                return false;
            }
            foreach (var s in path.Split('/'))
            {
                if (s.Length == 0 || s == "." || s == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads one to three dot-separated non-negative integers and pads missing parts with 0, so
        /// "1.2" gives 1.2.0. Anything else gives -1.0.0, which sorts below every valid version.
        /// </summary>
        static int[] ParseVersion(string v)
        {
            var p = new int[3];
            var bits = (v ?? "").Split('.');
            if (bits.Length < 1 || bits.Length > 3)
            {
                return new[] { -1, 0, 0 };
            }
            for (var i = 0; i < bits.Length; i++)
            {
                if (!int.TryParse(bits[i], out p[i]) || p[i] < 0)
                {
                    return new[] { -1, 0, 0 };
                }
            }
            return p;
        }

        /// <summary>
        /// Compares the three parts numerically in order, so "1.10" is greater than "1.9". The
        /// first differing part decides the sign.
        /// </summary>
        public static int Compare(string a, string b)
        {
            var x = ParseVersion(a);
            var y = ParseVersion(b);
            for (var i = 0; i < 3; i++)
            {
                if (x[i] != y[i])
                {
                    return x[i].CompareTo(y[i]);
                }
            }
            return 0;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 32-byte SHA-256 hash gives 64 characters.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var s = new StringBuilder(b.Length * 2);
            foreach (var x in b)
            {
                s.Append(x.ToString("x2"));
            }
            return s.ToString();
        }

        /// <summary>
        /// Streams the file through SHA-256 with a 1 MiB buffer. FileShare.Read lets other readers
        /// open the file meanwhile, but not writers.
        /// </summary>
        public static string HashFile(string path)
        {
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576))
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(f));
            }
        }
    }
}
