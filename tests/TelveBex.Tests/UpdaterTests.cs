/*
 * Tests the updater's static steps one by one: manifest parsing, version keys and the address
 * allowlist, RSA signature checks, size-bound downloads from a GameSite, package unpacking, and
 * the swap, rollback and cleanup of installed files. Most steps run without a window. The last
 * test starts a LauncherWindow on a home folder that already holds a pending update record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Drametra.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// 64 lowercase hex characters, which the manifest takes as its sha256 field.
        /// </summary>
        private static readonly string Sha = new string('a', 64);

        /// <summary>
        /// A manifest the parser accepts. Each bad case changes one field of a fresh copy, so only
        /// that field can be the reason for a null.
        /// </summary>
        private static Dictionary<string, object> Manifest()
        {
            return new Dictionary<string, object>
            {
                { "channel", "obt" }, { "version", "0.1.4" }, { "url", "TelveBex-0.1.4.zip" },
                { "sha256", Sha }, { "signature", new string('A', 512) }, { "size", 123456 }, { "notes", "fixes" }
            };
        }

        private static UpdateInfo Parse(Dictionary<string, object> d)
        {
            // The dictionary is serialized to JSON text and parsed for channel obt, so a manifest
            // naming another channel is refused.
            return Updater.ParseManifest(new JavaScriptSerializer().Serialize(d), "obt");
        }

        [Fact]
        public void ParseManifestTakesOnlyAWellFormedManifest()
        {
            var u = Parse(Manifest());
            Assert.Equal("0.1.4", u.Version);
            Assert.Equal("TelveBex-0.1.4.zip", u.File);
            Assert.Equal(123456L, u.Size);

            // The cases are another channel, a non-numeric version part, a url with a parent path,
            // an uppercase hash, and signatures of 99 or 1025 characters while 512 passes. They
            // also cover a size of 999, one byte over MaxPackageBytes, a fractional size and a
            // size given as a string.
            var bad = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("channel", "beta"),
                new KeyValuePair<string, object>("version", "0.1.x"),
                new KeyValuePair<string, object>("url", "../TelveBex.zip"),
                new KeyValuePair<string, object>("sha256", Sha.ToUpperInvariant()),
                new KeyValuePair<string, object>("signature", new string('A', 99)),
                new KeyValuePair<string, object>("signature", new string('A', 1025)),
                new KeyValuePair<string, object>("size", 999),
                new KeyValuePair<string, object>("size", Updater.MaxPackageBytes + 1),
                new KeyValuePair<string, object>("size", 123456.5),
                new KeyValuePair<string, object>("size", "123456"),
            };
            foreach (var b in bad)
            {
                var d = Manifest();
                d[b.Key] = b.Value;
                Assert.Null(Parse(d));
            }
            var big = Manifest();
            big["extra"] = new string('x', 16 * 1024);
            Assert.Null(Parse(big));

            // Notes that are too long are cut to 240 characters rather than making the manifest
            // fail.
            var notes = Manifest();
            notes["notes"] = new string('n', 300);
            Assert.Equal(240, Parse(notes).Notes.Length);
        }

        [Fact]
        public void VersionsCompareByNumberAndOnlyListedHttpsHostsAreAllowed()
        {
            long key;
            // 1.2 gives 1000200000000, which is 1 × 10^12 plus 2 × 10^8, and a version of five
            // parts gives no key.
            Assert.True(Updater.TryVersion("1.2", out key));
            Assert.Equal(1000200000000L, key);
            Assert.False(Updater.TryVersion("1.2.3.4.5", out key));
            Assert.True(Updater.IsNewer("0.1.10", "0.1.9"));
            Assert.False(Updater.IsNewer("0.1.3", "0.1.3"));
            Assert.False(Updater.IsNewer("0.1.3", "0.1.3.1"));
            Assert.False(Updater.IsNewer("x", "0.1.3"));

            // Only https on the listed hosts with no port, no user name and no other subdomain
            // passes, and gameportal.example itself is listed.
            Assert.True(Updater.UrlAllowed(Config.UpdateBaseUrl + "manifest-obt.json", false));
            Assert.True(Updater.UrlAllowed("https://gameportal.example/a.zip", false));
            Assert.False(Updater.UrlAllowed("https://play.gameportal.example:8443/a.zip", false));
            Assert.False(Updater.UrlAllowed("http://play.gameportal.example/a.zip", false));
            Assert.False(Updater.UrlAllowed("https://cdn.play.gameportal.example/a.zip", false));
            Assert.False(Updater.UrlAllowed("https://u@play.gameportal.example/a.zip", false));
            Assert.False(Updater.UrlAllowed("http://127.0.0.1/a.zip", false));
            Assert.True(Updater.UrlAllowed("http://127.0.0.1/a.zip", true));
            Assert.False(Updater.UrlAllowed("http://10.0.0.1/a.zip", true));
        }

        [Fact]
        public void SignatureMustComeFromALargeEnoughKey()
        {
            // Channel, version, size, hash and file name make up the text that is signed, so a
            // change to any one of them changes what a signature must cover.
            string text = Updater.SignedText("obt", "0.1.4", 123456, Sha, "TelveBex-0.1.4.zip");
            // A fresh 3072-bit key verifies its own signature against its modulus and exponent.
            // The same signature fails for text with another version, and so does input that is
            // not base64.
            using (var rsa = new RSACryptoServiceProvider(3072))
            {
                var p = rsa.ExportParameters(false);
                string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                string mod = Convert.ToBase64String(p.Modulus), exp = Convert.ToBase64String(p.Exponent);
                Assert.True(Updater.VerifySignature(mod, exp, text, sig));
                Assert.False(Updater.VerifySignature(mod, exp, Updater.SignedText("obt", "0.1.5", 123456, Sha, "TelveBex-0.1.4.zip"), sig));
                Assert.False(Updater.VerifySignature(mod, exp, text, "not base64"));

                // The publisher's key does not take a manifest signed by any other.
                var u = Parse(Manifest());
                u.Signature = sig;
                Assert.False(Updater.VerifyInfo(u));
            }
            // A valid signature from a 2048-bit key is still refused, so keys of that size are too
            // small.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                var p = rsa.ExportParameters(false);
                string sig = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.False(Updater.VerifySignature(Convert.ToBase64String(p.Modulus), Convert.ToBase64String(p.Exponent), text, sig));
            }
        }

        [Fact]
        public void DownloadsKeepToTheirSizes()
        {
            // Random(1) makes the same 40000 bytes on every run.
            var body = new byte[40000];
            new Random(1).NextBytes(body);
            using (var site = new GameSite())
            {
                site.Handler = delegate(HttpListenerContext c)
                {
                    string path = c.Request.Url.AbsolutePath;
                    // /exact sends the length; the others send none, so only the byte count can tell.
                    if (path == "/exact") c.Response.ContentLength64 = body.Length;
                    else c.Response.SendChunked = true;
                    GameSite.Write(c, path == "/text" ? Encoding.UTF8.GetBytes("{\"a\":1}") : body);
                    c.Response.Close();
                };
                string part = Path.Combine(LauncherWindow.NewFolder(), "p.part");
                long seen = 0;
                // The last progress report gives the full length, and the file holds exactly the
                // served bytes.
                Updater.Download(site.Url + "exact", part, body.Length, 5000, 30000, "t", delegate(long done, long total) { seen = done; });
                Assert.Equal(body.Length, seen);
                Assert.Equal(body, File.ReadAllBytes(part));

                // Expecting one byte more than the declared length throws IOException.
                Assert.Throws<IOException>(delegate { Updater.Download(site.Url + "exact", part, body.Length + 1, 5000, 30000, "t", null); });
                // Without a declared length, a body one byte longer or shorter than expected
                // throws as well.
                Assert.Throws<IOException>(delegate { Updater.Download(site.Url + "chunked", part, body.Length - 1, 5000, 30000, "t", null); });
                Assert.Throws<IOException>(delegate { Updater.Download(site.Url + "chunked", part, body.Length + 1, 5000, 30000, "t", null); });

                // The third argument bounds the text, so 7 bytes pass under 100 while the
                // 40000-byte chunked body fails under 16384.
                Assert.Equal("{\"a\":1}", Updater.GetText(site.Url + "text", 5000, 100, "t"));
                Assert.Throws<IOException>(delegate { Updater.GetText(site.Url + "chunked", 5000, 16384, "t"); });
            }
        }

        /// <summary>
        /// Builds p.zip in folder with one entry per name, duplicates included. The exe entry gets
        /// the built program's bytes from the test's base directory, and every other entry gets the
        /// text &lt;p&gt;.
        /// </summary>
        private static string Package(string folder, params string[] names)
        {
            string zip = Path.Combine(folder, "p.zip");
            using (var za = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (var n in names)
                {
                    using (var s = za.CreateEntry(n).Open())
                    {
                        var b = n == Updater.ExeName ? File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, n)) : Encoding.UTF8.GetBytes("<p>");
                        s.Write(b, 0, b.Length);
                    }
                }
            }
            return zip;
        }

        [Fact]
        public void UnpackTakesOnlyAWholePackageOfItsVersion()
        {
            string dir = LauncherWindow.NewFolder();
            string good = Package(dir, Updater.ExeName, "launcher/index.html", "launcher/art/logo.png");
            // A package of the exe, index.html and one asset unpacks for 0.1.3, keeping its folder
            // structure.
            Updater.Unpack(good, Path.Combine(dir, "ok"), "0.1.3");
            Assert.True(File.Exists(Path.Combine(dir, "ok", "launcher", "art", "logo.png")));

            // The same package is refused when the expected version is 0.1.4.
            Assert.Throws<InvalidDataException>(delegate { Updater.Unpack(good, Path.Combine(dir, "newer"), "0.1.4"); });
            // Refused packages hold a stray dll at the root, a launcher path with .., a duplicated
            // entry, or no launcher/index.html.
            foreach (var names in new[]
            {
                new[] { Updater.ExeName, "launcher/index.html", "evil.dll" },
                new[] { Updater.ExeName, "launcher/index.html", "launcher/../x.js" },
                new[] { Updater.ExeName, "launcher/index.html", "launcher/index.html" },
                new[] { Updater.ExeName, "launcher/main.js" },
            })
            {
                string zip = Package(LauncherWindow.NewFolder(), names);
                Assert.Throws<InvalidDataException>(delegate { Updater.Unpack(zip, Path.Combine(dir, "bad"), "0.1.3"); });
                // Unpack leaves the target folder behind when it throws, and Delete would throw if
                // the folder were missing, so each case clears it first.
                Directory.Delete(Path.Combine(dir, "bad"), true);
            }
        }

        [Fact]
        public void SwapRollbackAndLeftovers()
        {
            // The stage folder is named for the incoming version, beside the installed exe and
            // launcher folder.
            string dir = LauncherWindow.NewFolder(), stage = Path.Combine(dir, "update-stage-0.1.4");
            Directory.CreateDirectory(Path.Combine(dir, "launcher"));
            Directory.CreateDirectory(Path.Combine(stage, "launcher"));
            File.WriteAllText(Path.Combine(dir, Updater.ExeName), "old");
            File.WriteAllText(Path.Combine(dir, "launcher", "index.html"), "old");
            File.WriteAllText(Path.Combine(stage, Updater.ExeName), "new");
            File.WriteAllText(Path.Combine(stage, "launcher", "index.html"), "new");

            // Swap puts the staged files in place and keeps the installed ones as the exe name
            // with .old and as launcher.old.
            Updater.Swap(dir, stage);
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, Updater.ExeName)));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "launcher", "index.html")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, Updater.ExeName + ".old")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "launcher.old", "index.html")));

            // Rollback reports true and moves the .old copies back over the swapped-in files.
            Assert.True(Updater.Rollback(dir));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, Updater.ExeName)));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "launcher", "index.html")));

            // After cleanup only the launcher folder and the exe remain in the install folder.
            Updater.RemoveLeftovers(dir, true);
            Assert.Equal(new[] { Path.Combine(dir, "launcher") }, Directory.GetDirectories(dir));
            Assert.Equal(new[] { Path.Combine(dir, Updater.ExeName) }, Directory.GetFiles(dir));
        }

        [Fact]
        public void APendingRecordForThisVersionIsConfirmedOnReady()
        {
            // A pending record for 0.1.3 sits in the update folder under DrametraOnline before the
            // program starts.
            string home = LauncherWindow.NewFolder();
            string update = Path.Combine(home, "DrametraOnline", "update");
            Directory.CreateDirectory(update);
            File.WriteAllText(Path.Combine(update, "pending.json"), "{\"to\":\"0.1.3\"}");
            using (var w = new LauncherWindow(home))
            {
                w.Send("{\"cmd\":\"ready\"}");
                // On ready the program pushes phase done for that version, writes ok-0.1.3.flag
                // and deletes pending.json.
                Assert.Contains("setUpdate({\"phase\":\"done\",\"version\":\"0.1.3\"})", w.Line("setUpdate("));
                Assert.True(File.Exists(Path.Combine(update, "ok-0.1.3.flag")));
                Assert.False(File.Exists(Path.Combine(update, "pending.json")));
            }
        }
    }
}
