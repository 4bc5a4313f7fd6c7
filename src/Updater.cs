/*
 * Checks and installs launcher updates without any screen. A small JSON manifest read by GetText
 * becomes an UpdateInfo in ParseManifest, and VerifyInfo checks its fields against an RSA
 * signature made with the built-in public key. Download fetches the package to exactly the signed
 * size, Sha256Of gives its digest in the manifest's lowercase hex form, and Unpack writes only the
 * allowed entries into a stage folder and checks the exe's own version. Swap moves the staged exe
 * and launcher folder over the live ones and keeps the old ones as .old copies, Rollback puts
 * those copies back, and RemoveLeftovers clears them. These three methods share the .old, .bad and
 * stage path names, so those names must change together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Drametra
{
    // What the manifest says about an update.
    internal sealed class UpdateInfo
    {
        /// <summary>
        /// Must equal the channel the caller asks for in ParseManifest. Channel, Version, Size,
        /// Sha256 and File all go into the signed text, so changing any of them breaks the
        /// signature; Notes is not signed.
        /// </summary>
        public string Channel;
        public string Version;
        /// <summary>
        /// Filled from the manifest's "url" key, but FileNameRe only lets a bare zip name through,
        /// never a path or a full URL.
        /// </summary>
        public string File;
        public string Sha256;
        /// <summary>
        /// Base64. ParseManifest only checks that its length is between 100 and 1024 characters;
        /// VerifySignature decides whether it is valid.
        /// </summary>
        public string Signature;
        public string Notes;
        public long Size;
    }

    // Everything the launcher does with a new version, that needs no screen.
    internal static class Updater
    {
        /// <summary>
        /// The first line of every signed text, so a signature made over text without this tag does
        /// not verify.
        /// </summary>
        public const string SignTag = "drametra-launcher-update-v1";

        /// <summary>
        /// 30 MiB is 31,457,280 bytes. ParseManifest rejects any larger Size, and Download stops at
        /// the signed Size anyway.
        /// </summary>
        public const long MaxPackageBytes = 30L * 1024 * 1024;
        public const long MaxUnpackedBytes = 60L * 1024 * 1024;
        public const long MaxEntryBytes = 25L * 1024 * 1024;
        /// <summary>
        /// Counted before any entry is written, and folder entries count toward it too.
        /// </summary>
        public const int MaxEntries = 150;
        public const string ExeName = "TelveBex.exe";

        /// <summary>
        /// Compared with the URL's host ignoring case, and only for https on the default port.
        /// </summary>
        public static readonly string[] UpdateHosts =
        {
            "play.gameportal.example",
            "gameportal.example",
        };

        /// <summary>
        /// One to eighty characters before ".zip", starting with a letter or digit, so there can be
        /// no leading dot, slash or path separator.
        /// </summary>
        private static readonly Regex FileNameRe = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{0,79}\.zip$", RegexOptions.CultureInvariant);
        private static readonly Regex VersionRe = new Regex(
            @"^[0-9]{1,4}(\.[0-9]{1,4}){1,3}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase only, which matches what Sha256Of produces; 64 hex digits make up a 32-byte
        /// SHA-256.
        /// </summary>
        private static readonly Regex HexRe = new Regex(
            @"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        // A launcher file allowed inside a package.
        private static readonly Regex EntryRe = new Regex(
            @"^launcher/(art/)?[A-Za-z0-9][A-Za-z0-9._-]{0,79}\.(html|js|css|webp|png|svg|json|txt|ico)$",
            RegexOptions.CultureInvariant);

        // ------------------------------------------------------------ trust

        // Exactly what the server signs.
        public static string SignedText(string channel, string version, long size, string sha256, string file)
        {
            // For example, channel "beta", version "1.2.3" and size 4096 give the tag, "beta",
            // "1.2.3", "4096", the hash and the file name on six lines. The invariant culture
            // keeps the number free of separators whatever the machine's locale.
            return SignTag + "\n" + channel + "\n" + version + "\n" +
                   size.ToString(CultureInfo.InvariantCulture) + "\n" + sha256 + "\n" + file;
        }

        /// <summary>
        /// Returns false on every failure, including bad base64, a failed import, a key below 3072
        /// bits and a mismatch, so callers only need to test a bool.
        /// </summary>
        public static bool VerifySignature(string modulusB64, string exponentB64,
                                           string signedText, string signatureB64)
        {
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    RSAParameters p = new RSAParameters();
                    // A 3072-bit modulus decodes to 384 bytes; the KeySize check below rejects
                    // anything shorter.
                    p.Modulus = Convert.FromBase64String(modulusB64);
                    p.Exponent = Convert.FromBase64String(exponentB64);
                    rsa.ImportParameters(p);

                    // The key must still be a decent size; a short key would make
                    // the signature meaningless.
                    if (rsa.KeySize < 3072) return false;

                    byte[] sig = Convert.FromBase64String(signatureB64);
                    byte[] data = Encoding.UTF8.GetBytes(signedText);
                    // PKCS#1 v1.5 over the SHA-256 of the UTF-8 bytes. The server must sign
                    // exactly this way and produce the same text as SignedText.
                    return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256,
                                          RSASignaturePadding.Pkcs1);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// This covers the manifest only. The downloaded file is tied to it through the signed
        /// Sha256, which Sha256Of recomputes from the file.
        /// </summary>
        public static bool VerifyInfo(UpdateInfo u)
        {
            return VerifySignature(UpdateKey.Modulus, UpdateKey.Exponent,
                                   SignedText(u.Channel, u.Version, u.Size, u.Sha256, u.File),
                                   u.Signature);
        }

        // ------------------------------------------------------- manifest

        public static UpdateInfo ParseManifest(string text, string wantChannel)
        {
            try
            {
                // The 16 KB character cap applies before parsing, so an oversized reply is never
                // deserialized.
                if (text == null || text.Length > 16 * 1024) return null;
                JavaScriptSerializer js = new JavaScriptSerializer();
                // JSON that is not an object, such as an array or a plain string, does not cast
                // and gives null.
                var d = js.DeserializeObject(text) as Dictionary<string, object>;
                if (d == null) return null;

                UpdateInfo u = new UpdateInfo();
                u.Channel = Str(d, "channel");
                u.Version = Str(d, "version");
                u.File = Str(d, "url");
                u.Sha256 = Str(d, "sha256");
                u.Signature = Str(d, "signature");
                u.Notes = Str(d, "notes") ?? "";
                object size = d.ContainsKey("size") ? d["size"] : null;
                // JavaScriptSerializer gives int or long for whole numbers and decimal for
                // fractions, so a size of 12.5 or "4096" as a string is rejected.
                if (!(size is int) && !(size is long)) return null;
                u.Size = Convert.ToInt64(size);

                // A missing channel is null here and fails unless wantChannel is null too.
                if (u.Channel != wantChannel) return null;              // not for us
                if (u.Version == null || !VersionRe.IsMatch(u.Version)) return null;
                if (u.File == null || !FileNameRe.IsMatch(u.File)) return null;
                if (u.Sha256 == null || !HexRe.IsMatch(u.Sha256)) return null;
                if (u.Signature == null || u.Signature.Length < 100 || u.Signature.Length > 1024) return null;
                // The range runs from 1000 bytes up to MaxPackageBytes.
                if (u.Size < 1000 || u.Size > MaxPackageBytes) return null;
                // Notes are unsigned, so they are only shortened, never checked.
                if (u.Notes.Length > 240) u.Notes = u.Notes.Substring(0, 240);
                return u;
            }
            catch
            {
                return null;
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // A value of any other type, such as a number where a string belongs, is treated the
            // same as a missing key.
            return d.ContainsKey(key) && d[key] is string ? (string)d[key] : null;
        }

        // "1.2.3" into one number to compare by.
        public static bool TryVersion(string s, out long key)
        {
            // Each part moves the key four decimal places. For "1.2.3": 1, then 10002, then
            // 100020003, then 1000200030000 with the missing fourth part taken as 0. Parts are at
            // most 9999, so they never spill into one another, and the largest key still fits in a
            // long.
            key = 0;
            if (s == null || !VersionRe.IsMatch(s)) return false;
            string[] p = s.Split('.');
            for (int i = 0; i < 4; i++)
                key = key * 10000 + (i < p.Length ? long.Parse(p[i]) : 0);
            return true;
        }

        public static bool IsNewer(string remote, string local)
        {
            long a, b;
            // If either version fails to parse, the result is false, so a local version that
            // cannot be read never counts as older.
            return TryVersion(remote, out a) && TryVersion(local, out b) && a > b;
        }

        // ------------------------------------------------------- network

        public static bool UrlAllowed(string url, bool debugLocal)
        {
            Uri u;
            // A relative URL or anything over 300 characters is refused before any other check.
            if (url == null || url.Length > 300 || !Uri.TryCreate(url, UriKind.Absolute, out u))
                return false;
            // A URL with user:password@ before the host is refused even when the host is allowed.
            if (u.UserInfo.Length > 0) return false;

            // IsDefaultPort is true for 443 with https, so an explicit ":443" passes but ":8443"
            // does not.
            if (u.Scheme == "https" && u.IsDefaultPort)
            {
                foreach (string h in UpdateHosts)
                    if (String.Equals(h, u.Host, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            }
            // The local test server, in a launcher built for it.
            if (debugLocal && u.Scheme == "http")
                return u.Host == "127.0.0.1" || u.Host == "localhost";
            return false;
        }

        // Read one small file, no longer than limit.
        public static string GetText(string url, int ms, int maxBytes, string agent)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = ms; req.ReadWriteTimeout = ms;
            req.UserAgent = agent;
            // With redirects off, a 3xx comes back as a response rather than being followed, and
            // it fails the OK check below.
            req.AllowAutoRedirect = false;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new IOException("status " + (int)resp.StatusCode);
                using (Stream s = resp.GetResponseStream())
                {
                    MemoryStream body = new MemoryStream();
                    byte[] buf = new byte[4096];
                    int got;
                    while ((got = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        body.Write(buf, 0, got);
                        // Checked after each chunk, so any body that is returned is at most
                        // maxBytes long.
                        if (body.Length > maxBytes) throw new IOException("too long");
                    }
                    return Encoding.UTF8.GetString(body.ToArray());
                }
            }
        }

        // Fetch a file with a size given in advance; stop if it is not that size.
        // progress is called with the bytes seen so far; it may draw.
        public static void Download(string url, string part, long size,
                                    int ms, int totalMs, string agent,
                                    Action<long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = ms; req.ReadWriteTimeout = ms;
            req.UserAgent = agent;
            req.AllowAutoRedirect = false;
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            // Started before GetResponse, so totalMs also covers connecting and waiting for
            // headers.
            Stopwatch sw = Stopwatch.StartNew();
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                if (resp.StatusCode != HttpStatusCode.OK)
                    throw new IOException("status " + (int)resp.StatusCode);
                // ContentLength is -1 when the server does not say, for example with chunked
                // transfer; the byte count in the loop then enforces the size.
                if (resp.ContentLength >= 0 && resp.ContentLength != size)
                    throw new IOException("size differs from the manifest");

                // FileMode.Create overwrites any part file left over from an earlier attempt.
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = new FileStream(part, FileMode.Create,
                                                       FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[16 * 1024];
                    long total = 0;
                    int got;
                    while ((got = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += got;
                        if (total > size) throw new IOException("more bytes than the manifest says");
                        dst.Write(buf, 0, got);
                        // Checked only between chunks. A single stalled read is instead bounded by
                        // the per-read timeout ms.
                        if (sw.ElapsedMilliseconds > totalMs)
                            throw new TimeoutException("download too slow");
                        if (progress != null) progress(total, size);
                    }
                    if (total != size) throw new IOException("fewer bytes than the manifest says");
                }
            }
        }

        // ------------------------------------------------------- the package

        public static string Sha256Of(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            using (SHA256 h = SHA256.Create())
            {
                byte[] hash = h.ComputeHash(fs);
                StringBuilder sb = new StringBuilder();
                // Lowercase "x2" matches HexRe and the manifest's form, so a plain string
                // comparison works.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Check each entry before unpacking it, then unpack.
        public static void Unpack(string zip, string folder, string version)
        {
            Directory.CreateDirectory(folder);
            // The trailing separator stops a sibling folder such as "stage2" from passing the
            // prefix test for "stage".
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool haveExe = false, haveIndex = false;
            long total = 0;
            // Ignoring case makes "A.js" and "a.js" a duplicate, since on a case-insensitive file
            // system they would be the same file.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (ZipArchive za = ZipFile.OpenRead(zip))
            {
                if (za.Entries.Count > MaxEntries)
                    throw new InvalidDataException("too many entries");

                foreach (ZipArchiveEntry e in za.Entries)
                {
                    string name = e.FullName;

                    // Folders are entries too; skip them.
                    if (name.EndsWith("/", StringComparison.Ordinal) && e.Length == 0) continue;

                    // Only the files belonging in an update.
                    if (name != ExeName && !EntryRe.IsMatch(name))
                        throw new InvalidDataException("not allowed in an update: " + Clip(name));

                    if (!seen.Add(name))
                        throw new InvalidDataException("duplicate entry: " + Clip(name));
                    if (e.Length > MaxEntryBytes)
                        throw new InvalidDataException("entry too big: " + Clip(name));
                    // This running total uses the claimed sizes; the copy loop below enforces the
                    // real bytes for each entry.
                    total += e.Length;
                    if (total > MaxUnpackedBytes)
                        throw new InvalidDataException("package too big when unpacked");

                    // Zip names use '/', so they are turned into this system's paths before resolving.
                    string dest = Path.GetFullPath(Path.Combine(folder, name.Replace('/', Path.DirectorySeparatorChar)));
                    // A name cannot step out of the stage folder.
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("path leaves the folder: " + Clip(name));

                    // Needed for "launcher/art/" entries, whose folder may not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // CreateNew, never Create: a file can be written only once.
                    long written = 0;
                    using (Stream src = e.Open())
                    using (FileStream dst = new FileStream(dest, FileMode.CreateNew,
                                                           FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[16 * 1024];
                        int got;
                        while ((got = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            written += got;
                            // Count the bytes, not what the header claims. ZipArchiveEntry
                            // .Length is the claimed size: trust it and an entry that
                            // decompresses to far more than it says slips past the checks
                            // above.
                            if (written > e.Length || written > MaxEntryBytes)
                                throw new InvalidDataException("entry is longer than it says");
                            dst.Write(buf, 0, got);
                        }
                    }

                    // The package layout here, with the exe at the top and a "launcher" folder
                    // beside it, is what Swap later moves into place.
                    if (name == ExeName) haveExe = true;
                    if (name == "launcher/index.html") haveIndex = true;
                }
            }

            if (!haveExe || !haveIndex)
                throw new InvalidDataException("the package lacks the program or the launcher page");

            // The signature already says this is the file; this says the file is
            // what its name claims, in case the name and the contents drift apart.
            string inside = FileVersionInfo.GetVersionInfo(
                Path.Combine(folder, ExeName)).FileVersion ?? "";
            if (inside != version && !inside.StartsWith(version + ".", StringComparison.Ordinal))
                throw new InvalidDataException("the program inside is version " + inside +
                                               ", not " + version);
        }

        private static string Clip(string s)
        {
            // Keeps error messages short when an entry name is long.
            return s.Length <= 60 ? s : s.Substring(0, 60) + "...";
        }

        // ------------------------------------------- put the staged update in place

        // Swap the staged exe and launcher folder in over the live ones.
        // If the second rename fails the folder already taken aside is put back.
        public static void Swap(string installDir, string stage)
        {
            // These names are also built by Rollback and RemoveLeftovers.
            string exe = Path.Combine(installDir, ExeName);
            string exeOld = exe + ".old";
            string exeBad = exe + ".bad";
            string launcherDir = Path.Combine(installDir, "launcher");
            string launcherDirOld = launcherDir + ".old";

            // The last update's copies must already be gone, or nothing below can work.
            RemoveLeftovers(installDir, false);
            // File.Move and Directory.Move do not overwrite, so a leftover .old copy that
            // RemoveLeftovers could not delete would make the moves below fail partway through.
            if (File.Exists(exeOld) || Directory.Exists(launcherDirOld))
                throw new IOException("the files of an earlier update are still in use");

            // The exe moves first; if this fails, nothing has changed yet.
            File.Move(exe, exeOld);
            try
            {
                File.Move(Path.Combine(stage, ExeName), exe);
            }
            catch
            {
                // Restores the live exe, so the install is as it was before the call.
                File.Move(exeOld, exe);
                throw;
            }

            try
            {
                // An install with no launcher folder yet is allowed; then nothing is taken aside.
                if (Directory.Exists(launcherDir)) Directory.Move(launcherDir, launcherDirOld);
                Directory.Move(Path.Combine(stage, "launcher"), launcherDir);
            }
            catch
            {
                // The program and its launcher pages must match; put the old pair back.
                try
                {
                    if (!Directory.Exists(launcherDir) && Directory.Exists(launcherDirOld))
                        Directory.Move(launcherDirOld, launcherDir);
                }
                catch { }
                try
                {
                    // The new exe goes to .bad because File.Move will not overwrite it;
                    // RemoveLeftovers has just cleared that slot.
                    File.Move(exe, exeBad);
                    File.Move(exeOld, exe);
                }
                catch { }
                // Rethrows the original error even when the restores fail.
                throw;
            }
        }

        // If nothing worked this time, put back the copies moved aside last time.
        // True when the rename-backs ran without an error; false when one of them failed.
        public static bool Rollback(string installDir)
        {
            string exe = Path.Combine(installDir, ExeName);
            string exeOld = exe + ".old";
            string exeBad = exe + ".bad";
            string launcherDir = Path.Combine(installDir, "launcher");
            string launcherDirOld = launcherDir + ".old";
            string launcherDirBad = launcherDir + ".bad";
            // Each half below is tried even if the other fails; any failure turns this false.
            bool clean = true;
            try
            {
                // Clear an occupied .bad slot first.
                if (File.Exists(exeOld))
                {
                    // The move into .bad below fails if the slot is still taken.
                    if (File.Exists(exeBad)) File.Delete(exeBad);
                    if (File.Exists(exe)) File.Move(exe, exeBad);
                    File.Move(exeOld, exe);
                }
            }
            catch
            {
                clean = false;
            }
            // The folder is restored separately from the exe, so a locked exe does not stop the
            // folder from coming back.
            try
            {
                if (Directory.Exists(launcherDirOld))
                {
                    if (Directory.Exists(launcherDirBad)) Directory.Delete(launcherDirBad, true);
                    if (Directory.Exists(launcherDir)) Directory.Move(launcherDir, launcherDirBad);
                    Directory.Move(launcherDirOld, launcherDir);
                }
            }
            catch
            {
                clean = false;
            }
            return clean;
        }

        // Remove what the last update left; the next one needs it gone.
        public static void RemoveLeftovers(string installDir, bool stages)
        {
            // Uses the same .old and .bad names as Swap and Rollback.
            string exe = Path.Combine(installDir, ExeName);
            foreach (string f in new[] { exe + ".old", exe + ".bad" })
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            foreach (string d in new[] { Path.Combine(installDir, "launcher.old"),
                                         Path.Combine(installDir, "launcher.bad") })
                try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { }

            // A download the launcher quit in the middle can be left behind.
            if (!stages) return;
            try
            {
                // Stage folders are removed only when stages is true. Swap passes false, so the
                // stage it is about to move from is kept.
                foreach (string d in Directory.GetDirectories(installDir, "update-stage-*"))
                    try { Directory.Delete(d, true); } catch { }
            }
            catch { }
        }
    }
}
