/*
 * Installs a signed Fabric mod set into a separate game folder and registers it with the official
 * launcher. Run validates the player name and access code, fetches a manifest from either a cloud
 * source or a game server, and checks the manifest's signature against the embedded key. It then
 * writes the Fabric version entry, downloads or keeps each jar, removes older jars of the same
 * families, and adds a profile to every launcher profile file found. Cloud runs store the name and
 * code in instance fields, so later requests to the source carry them as headers. The Status,
 * Progress and Log callbacks report each step to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.Devices;

namespace Heroica
{
    internal class Installer
    {
        /// <summary>
        /// One key serves two checks: the signature on the downloaded manifest, and the signature
        /// that forms an access code.
        /// </summary>
        private const string PublicKey = "MCowBQYDK2VwAyEAEqenw4/YgUp7sTwTFxC/5wYg3a1CDY0+pWadWCXvzzQ=";
        /// <summary>
        /// Key under "profiles" in the launcher file; a second run updates the same entry instead
        /// of adding another.
        /// </summary>
        private const string ProfileId = "heroica";

        /// <summary>
        /// Appended after the -Xmx setting in the profile's javaArgs, so heap size and collector
        /// settings travel together.
        /// </summary>
        private const string JvmFlags = "-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC"
            + " -XX:G1NewSizePercent=20 -XX:G1ReservePercent=20 -XX:MaxGCPauseMillis=50"
            + " -XX:G1HeapRegionSize=32M";

        /// <summary>
        /// Every one of these that exists gets the profile; Run stops if none is present.
        /// </summary>
        private static readonly string[] ProfileFiles =
            { "launcher_profiles.json", "launcher_profiles_microsoft_store.json" };

        // ----- install location -----

        public static int DefaultMemory()
        {
            // Picks a heap size in GB from physical memory. A machine reporting 15.9 GB passes the
            // 15 threshold and gets 8; one reporting 7.9 GB falls through to 4.
            double gb = new ComputerInfo().TotalPhysicalMemory / (1024.0 * 1024 * 1024);
            if (gb >= 30) return 12;
            if (gb >= 15) return 8;
            if (gb >= 11) return 6;
            return 4;
        }

        // "host:25565", "http://host:25565", "host", a dotted name or an
        // IPv6 literal.
        public static string BaseUrl(string address)
        {
            string a = (address ?? "").Trim();
            if (a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) a = a.Substring(7);
            int slash = a.IndexOf('/');
            if (slash >= 0) a = a.Substring(0, slash);
            if (a.Length == 0) throw new InstallException("서버 주소를 적어 주세요.");
            string host = a;
            string port = "25565";
            if (a.StartsWith("["))
            {
                int end = a.IndexOf(']');
                if (end < 0) throw new InstallException("서버 주소가 이상해요: " + address);
                host = a.Substring(0, end + 1);
                if (end + 1 < a.Length && a[end + 1] == ':') port = a.Substring(end + 2);
            }
            else if (a.Count(c => c == ':') == 1)
            {
                host = a.Substring(0, a.IndexOf(':'));
                port = a.Substring(a.IndexOf(':') + 1);
            }
            else if (a.Contains(":"))
            {
                host = "[" + a + "]";
            }
            int portNumber;
            // Port "0", "70000" or a non-number fails here, so the returned URL always carries a
            // port from 1 to 65535.
            if (!int.TryParse(port, out portNumber) || portNumber < 1 || portNumber > 65535)
                throw new InstallException("서버 주소의 포트 번호가 이상해요: " + address);
            return "http://" + host + ":" + portNumber;
        }

        /// <summary>
        /// Finds the player name from the launcher's account files, for pre-filling. Each file is
        /// parsed on its own; any exception skips that file, and "" comes back when no account
        /// gives a valid name.
        /// </summary>
        public static string LauncherName(string minecraft)
        {
            // launcher_accounts.json at the profile root; Microsoft Store
            // installs keep their own copy of the same file.
            foreach (string file in new[] { "launcher_accounts.json", "launcher_accounts_microsoft_store.json" })
            {
                try
                {
                    string path = Path.Combine(minecraft, file);
                    if (!File.Exists(path)) continue;
                    var data = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8))
                        as Dictionary<string, object>;
                    var accounts = data != null && data.TryGetValue("accounts", out object a)
                        ? a as Dictionary<string, object> : null;
                    if (accounts == null) continue;
                    string active = data.TryGetValue("activeAccountLocalId", out object who) ? who as string : null;
                    // OrderBy is stable, so the active account is tried first and the others keep
                    // their file order.
                    foreach (var account in accounts.OrderBy(p => p.Key == active ? 0 : 1))
                    {
                        var fields = account.Value as Dictionary<string, object>;
                        var profile = fields != null && fields.TryGetValue("minecraftProfile", out object p)
                            ? p as Dictionary<string, object> : null;
                        string name = profile != null && profile.TryGetValue("name", out object n) ? n as string : null;
                        if (name != null && ValidName(name)) return name;
                    }
                }
                catch (Exception) { }
            }
            return "";
        }

        // The game's own rule for player names.
        public static bool ValidName(string name)
        {
            // Only ASCII letters, digits and underscore count, since any char at 128 or above is
            // refused before the IsLetterOrDigit test.
            return name.Length >= 1 && name.Length <= 16
                && name.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '_'));
        }

        /// <summary>
        /// Removes all whitespace and any leading "HRPG-" in any case, then puts back the uppercase
        /// prefix, so " hrpg-ab cd " becomes "HRPG-abcd". Passing an already compact code returns
        /// it unchanged.
        /// </summary>
        public static string CompactCode(string code)
        {
            string c = new string((code ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            if (c.StartsWith("HRPG-", StringComparison.OrdinalIgnoreCase)) c = c.Substring(5);
            return "HRPG-" + c;
        }

        // Which code field a complete code belongs in, or null when it
        // belongs to someone else's name.
        public static string CodeKind(string name, string code)
        {
            // The body after "HRPG-" is URL-safe base64 of a 64-byte Ed25519 signature. Padding is
            // rebuilt from the length: 86 characters give (4 - 2) % 4 = 2 '=' signs, and decoding
            // yields 64 bytes.
            string b64 = CompactCode(code).Substring(5).Replace('-', '+').Replace('_', '/').TrimEnd('=');
            if (b64.Length == 0 || b64.Any(c => c >= 128 || (!char.IsLetterOrDigit(c) && c != '+' && c != '/')))
                return null;
            byte[] raw;
            try { raw = Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4)); }
            catch (FormatException) { return null; }
            if (raw.Length != 64) return null;

            // Keeps only the last 32 bytes of the decoded key, the length of a raw Ed25519 public
            // key.
            byte[] key = Convert.FromBase64String(PublicKey);
            key = key.Skip(key.Length - 32).ToArray();
            // The name is lowercased before signing, so a code works for any casing of the same
            // name.
            string lower = name.ToLowerInvariant();
            // The two message prefixes decide the result, which is the property key SaveCode later
            // writes: "serverCode" or "singleplayerCode".
            if (Ed25519.Verify(key, Encoding.UTF8.GetBytes("hrpg-server-v1\n" + lower), raw)) return "serverCode";
            if (Ed25519.Verify(key, Encoding.UTF8.GetBytes("hrpg-single-v1\n" + lower), raw)) return "singleplayerCode";
            return null;
        }

        // ----- source -----

        private static string CloudBase(string cloud)
        {
            string c = (cloud ?? "").Trim().TrimEnd('/');
            if (!c.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                && !c.StartsWith("http://127.0.0.1:", StringComparison.Ordinal))
                throw new InstallException("설치기에 적힌 업데이트 서버 주소가 이상해요. 설치기를 새로 받아 주세요.");
            return c + "/v1/";
        }

        // ----- install -----

        public Action<string> Status = _ => { };
        /// <summary>
        /// Callbacks default to no-ops, so Run works without a listener. Progress gets bytes done
        /// and the total for the current download; Run resets it with (0, 0) at the end.
        /// </summary>
        public Action<long, long> Progress = (_, __) => { };
        public Action<string> Log = _ => { };
        /// <summary>
        /// Set only after every step of Run has succeeded.
        /// </summary>
        public string Version;

        /// <summary>
        /// Steps are ordered so that local checks come before any network request. The manifest is
        /// trusted only after its signature matches, and files are written only after that.
        /// </summary>
        public void Run(Options options)
        {
            // Adds TLS 1.2 to whatever protocols are already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            bool cloud = options.FromCloud();
            // A cloud source ends in "/v1/" and keeps its files under "install/"; a server source
            // ends in "/heroica/".
            string source = cloud ? CloudBase(options.Cloud) : BaseUrl(options.Server) + "/heroica/";
            string minecraft = options.MinecraftDir;
            string game = options.Game();
            Log((cloud ? "cloud " : "server ") + source + ", minecraft " + minecraft + ", game " + game
                + ", memory " + options.MemoryGb + "G");

            // Name and code first: a bad name costs nothing, the rest takes
            // a network round trip.
            string codeField = null;
            // Only cloud installs need a name and code. Setting the name and code fields here is
            // what makes Request attach them to later source requests.
            if (cloud)
            {
                name = (options.Name ?? "").Trim();
                if (name.Length == 0) throw new InstallException("마인크래프트 닉네임을 적어 주세요.");
                if (!ValidName(name))
                    throw new InstallException("닉네임이 이상해요. 마인크래프트 닉네임은 영어, 숫자, _ 로 16자까지예요.");
                if ((options.Code ?? "").Trim().Length == 0)
                    throw new InstallException("접속 코드를 적어 주세요. 코드는 서버 주인에게 받을 수 있어요.");
                code = CompactCode(options.Code);
                codeField = CodeKind(name, code);
                if (codeField == null)
                    throw new InstallException("이 접속 코드는 " + name + " 님의 코드가 아니에요.\n닉네임과 코드를 다시 확인해 주세요.");
            }

            // Checked before any download, so a missing launcher fails without network traffic.
            string[] profilePaths = ProfileFiles.Select(f => Path.Combine(minecraft, f)).Where(File.Exists).ToArray();
            if (profilePaths.Length == 0)
                throw new InstallException("공식 마인크래프트 런처를 찾지 못했어요.\n"
                    + "런처를 설치하고 한 번 실행해서 로그인한 다음, 설치기를 다시 실행해 주세요.");

            Status("설치 정보를 받는 중…");
            byte[] manifest = Fetch(source + (cloud ? "install/install.txt" : "install.txt"), true);
            byte[] signature = Fetch(source + (cloud ? "install/install.txt.sig" : "install.txt.sig"), true);
            byte[] sig;
            try
            {
                // The signature file holds base64 text; surrounding whitespace such as a trailing
                // newline is trimmed first.
                sig = Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim());
            }
            catch (FormatException)
            {
                throw new InstallException("서버가 보낸 서명을 읽을 수 없어요.");
            }
            byte[] key = Convert.FromBase64String(PublicKey);
            // Uses the same 32-byte key form as CodeKind. A manifest from any source that was not
            // signed with the matching private key stops the install here.
            if (!Ed25519.Verify(key.Skip(key.Length - 32).ToArray(), manifest, sig))
                throw new InstallException("서버가 보낸 설치 정보의 서명이 맞지 않아요. 진짜 Heroica 서버인지 확인해 주세요.");

            Release release = Release.Parse(Encoding.UTF8.GetString(manifest));
            Log("release " + release.Version + " (minecraft " + release.Minecraft + ", loader " + release.Loader
                + ", " + release.Mods.Count + " jars)");

            Status("Fabric 로더를 준비하는 중…");
            // Returns the version id the profile must point at.
            string versionId = InstallLoader(minecraft, release);

            Directory.CreateDirectory(game);
            string mods = Path.Combine(game, "mods");
            Directory.CreateDirectory(mods);
            // The mods folder sits inside the game folder, which becomes the profile's gameDir, so
            // these jars stay apart from the launcher's default instance.
            InstallMods(source, cloud, mods, release);

            Status("런처에 Heroica 프로필을 만드는 중…");
            foreach (string path in profilePaths)
                AddProfile(path, versionId, game, options.MemoryGb);

            // codeField is non-null only in cloud mode, after CodeKind has matched the code to the
            // name.
            if (codeField != null)
                SaveCode(Path.Combine(game, "config", "hrpg-client.properties"), codeField, code);

            // Read in both modes; an empty value makes AddServer do nothing.
            string server = (options.Server ?? "").Trim();
            if (server.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) server = server.Substring(7);
            AddServer(Path.Combine(game, "servers.dat"), server.TrimEnd('/'));

            // A fresh options.txt would otherwise come out in the default
            // locale.
            string gameOptions = Path.Combine(game, "options.txt");
            // Only a missing file is written, so an existing language choice is kept.
            if (!File.Exists(gameOptions))
                File.WriteAllText(gameOptions, "lang:ko_kr\n", new UTF8Encoding(false));

            Progress(0, 0);
            Version = release.Version;
            Status("설치 완료! (Heroica " + release.Version + ")");
            Log("done");
        }

        /// <summary>
        /// Writes a Fabric version entry into the launcher's versions folder and returns its id.
        /// fromSource is false, so the name and code headers are never sent to the Fabric server.
        /// </summary>
        private string InstallLoader(string minecraft, Release release)
        {
            string url = "https://meta.fabricmc.net/v2/versions/loader/" + release.Minecraft + "/"
                + release.Loader + "/profile/json";
            byte[] text;
            try
            {
                text = Fetch(url, false);
            }
            catch (InstallException)
            {
                throw new InstallException("Fabric 서버(meta.fabricmc.net)에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.");
            }
            var data = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(text))
                as Dictionary<string, object>;
            string id = data == null ? null : data["id"] as string;
            // The id becomes a folder and file name, so path separators, invalid characters and
            // ".." are refused before it is joined to the versions path.
            if (id == null || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
                throw new InstallException("Fabric 로더 정보를 읽을 수 없어요.");

            string dir = Path.Combine(minecraft, "versions", id);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, id + ".json"), text);
            // The launcher insists the jar exists; fabric-loader itself comes
            // in as a library the regular way.
            string jar = Path.Combine(dir, id + ".jar");
            // An existing jar is left untouched.
            if (!File.Exists(jar)) File.WriteAllBytes(jar, new byte[0]);
            Log("loader " + id);
            return id;
        }

        // Where each artifact is asked for.
        private static string JarUrl(string source, bool cloud, Release release, ModFile mod)
        {
            // Server sources address every jar by its SHA-256. In the cloud, only the main jar is
            // kept per version: with version "1.2.0", "hrpg-1.2.0.jar" comes from
            // "…/v1/1.2.0/hrpg-1.2.0.jar", and any other jar from "install/<sha256>.jar".
            if (!cloud) return source + "file/" + mod.Sha256;
            if (mod.Name == "hrpg-" + release.Version + ".jar")
                return source + release.Version + "/" + mod.Name;
            return source + "install/" + mod.Sha256 + ".jar";
        }

        /// <summary>
        /// Keeps every other line of the properties file, replaces earlier lines for this key, and
        /// appends the new value. The file is written with LF endings and UTF-8 without a BOM.
        /// </summary>
        private void SaveCode(string file, string key, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            List<string> lines = File.Exists(file)
                ? File.ReadAllLines(file, Encoding.UTF8).ToList()
                : new List<string> { "#HRPG display settings" };
            lines.RemoveAll(line => line.TrimStart().StartsWith(key + "=", StringComparison.Ordinal));
            lines.Add(key + "=" + value);
            File.WriteAllText(file, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
            Log(key + " saved");
        }

        /// <summary>
        /// Jars are first brought to the pinned set, then other versions of the same families are
        /// deleted. The second pass runs only if every download succeeded.
        /// </summary>
        private void InstallMods(string source, bool cloud, string mods, Release release)
        {
            for (int i = 0; i < release.Mods.Count; i++)
            {
                ModFile mod = release.Mods[i];
                string path = Path.Combine(mods, mod.Name);
                string label = "(" + (i + 1) + "/" + release.Mods.Count + ") " + mod.Name;
                // Only a file of the expected size is hashed. The match needs the manifest hash in
                // lowercase hex, because Hex writes lowercase and the comparison is exact.
                if (File.Exists(path) && new FileInfo(path).Length == mod.Size)
                {
                    Status("이미 받은 파일 확인 중… " + label);
                    if (Sha256File(path) == mod.Sha256)
                    {
                        Log("kept " + mod.Name);
                        continue;
                    }
                }

                Status("내려받는 중… " + label);
                // Downloading goes to a .part file, so an interrupted download never leaves a
                // truncated jar under the real name, and Download can resume from it.
                string part = path + ".part";
                Download(JarUrl(source, cloud, release, mod), part, mod);
                try
                {
                    // The game keeps the old jar open while it runs, so the
                    // swap is refused until the game is closed.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(part, path);
                }
                catch (IOException)
                {
                    throw new InstallException("마인크래프트가 켜져 있어서 모드 파일을 바꿀 수 없어요. 게임을 끄고 다시 설치해 주세요.");
                }
                Log("downloaded " + mod.Name);
            }

            // Anything not in the pinned set is left over from an earlier
            // version. Incomplete downloads and .update files go too.
            var wanted = new HashSet<string>(release.Mods.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
            foreach (ModFile mod in release.Mods)
            {
                string family = Family(mod.Name);
                // The glob "sodium-*" also matches "sodium-extra-0.1.jar". The Family check below
                // skips it, because its family is "sodium-extra-", not "sodium-".
                foreach (string file in Directory.GetFiles(mods, family + "*"))
                {
                    string name = Path.GetFileName(file);
                    bool jar = name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".jar.update", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".jar.part", StringComparison.OrdinalIgnoreCase);
                    // A file of a wanted name, or one that is not a jar, update file or partial
                    // download, is left in place.
                    if (!jar || wanted.Contains(name) || Family(name) != family) continue;
                    try
                    {
                        File.Delete(file);
                        Log("removed " + name);
                    }
                    catch (IOException)
                    {
                        throw new InstallException("마인크래프트가 켜져 있어서 예전 모드 파일을 지울 수 없어요. 게임을 끄고 다시 설치해 주세요.");
                    }
                }
            }
        }

        // "sodium-fabric-0.6.13+mc1.21.11.jar" -> "sodium-fabric-"
        private static string Family(string name)
        {
            // Cuts the name after the first '-' that is followed by a digit. A name with no such
            // dash, such as "mod.jar", is its own family, so only files starting with that whole
            // name are compared.
            for (int i = 0; i + 1 < name.Length; i++)
                if (name[i] == '-' && char.IsDigit(name[i + 1])) return name.Substring(0, i + 1);
            return name;
        }

        // ----- profile -----

        private void AddProfile(string file, string versionId, string game, int memory)
        {
            // The backup is made only when none exists, so later runs never overwrite the first
            // copy.
            string backup = file + ".heroica-backup";
            if (!File.Exists(backup)) File.Copy(file, backup);

            // Raised limits let large launcher files with deep nesting parse; with the defaults
            // those could fail.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
            Dictionary<string, object> data;
            try
            {
                data = ser.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                data = null;
            }
            if (data == null) throw new InstallException("런처 설정 파일을 읽을 수 없어요: " + file);

            object tmp;
            var profiles = data.TryGetValue("profiles", out tmp) ? tmp as Dictionary<string, object> : null;
            if (profiles == null)
            {
                profiles = new Dictionary<string, object>();
                data["profiles"] = profiles;
            }
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            // An existing Heroica profile keeps its "created" time and any fields not set below;
            // the listed fields are overwritten on every run.
            var p = profiles.TryGetValue(ProfileId, out tmp) ? tmp as Dictionary<string, object> : null;
            if (p == null)
            {
                p = new Dictionary<string, object>();
                p["created"] = now;
                profiles[ProfileId] = p;
            }
            p["name"] = "Heroica";
            p["type"] = "custom";
            p["lastVersionId"] = versionId;
            p["gameDir"] = game;
            // Memory 8 gives "-Xmx8G -XX:+UnlockExperimentalVMOptions …".
            p["javaArgs"] = "-Xmx" + memory + "G " + JvmFlags;
            p["lastUsed"] = now;
            p["icon"] = IconDataUri();

            string json = ser.Serialize(data);
            string tmpFile = file + ".heroica-new";
            // The full JSON is written to a side file first and then copied over the original, so
            // a failure while serializing or writing leaves the launcher file as it was.
            File.WriteAllText(tmpFile, json, new UTF8Encoding(false));
            File.Copy(tmpFile, file, true);
            File.Delete(tmpFile);
            Log("profile in " + Path.GetFileName(file));
        }

        private void AddServer(string file, string address)
        {
            if (File.Exists(file) || address.Length == 0) return; // never clobber a list
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Builds the game's NBT layout: an unnamed compound holding a list "servers" of
                // one compound with string tags "name" and "ip". Tag ids are 10 for compound, 9
                // for list, 8 for string and 0 for end.
                w.Write((byte)10); NbtString(w, "");
                w.Write((byte)9); NbtString(w, "servers"); w.Write((byte)10); NbtInt(w, 1);
                w.Write((byte)8); NbtString(w, "name"); NbtString(w, "Heroica 서버");
                w.Write((byte)8); NbtString(w, "ip"); NbtString(w, address);
                // The first end tag closes the server entry and the second closes the root
                // compound.
                w.Write((byte)0);
                w.Write((byte)0);
                w.Flush();
                File.WriteAllBytes(file, ms.ToArray());
            }
            Log("servers.dat with " + address);
        }

        private static void NbtString(BinaryWriter w, string s)
        {
            byte[] b = Encoding.UTF8.GetBytes(s);
            // NBT strings carry a 2-byte big-endian length before the UTF-8 bytes.
            w.Write((byte)(b.Length >> 8)); w.Write((byte)b.Length); w.Write(b);
        }

        private static void NbtInt(BinaryWriter w, int v)
        {
            // Big-endian, most significant byte first, as NBT requires; used here for the list
            // length.
            w.Write((byte)(v >> 24)); w.Write((byte)(v >> 16)); w.Write((byte)(v >> 8)); w.Write((byte)v);
        }

        // ----- icon -----

        public static System.Drawing.Bitmap Icon(int size)
        {
            // Scales the embedded "heroica.png" to a square of the given size. The caller owns and
            // must dispose the returned bitmap.
            using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("heroica.png"))
            using (System.Drawing.Image src = System.Drawing.Image.FromStream(s))
            {
                var bmp = new System.Drawing.Bitmap(size, size);
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(src, 0, 0, size, size);
                }
                return bmp;
            }
        }

        /// <summary>
        /// The launcher profile stores its icon inline as a PNG data URI, so a 128-pixel copy is
        /// encoded as base64.
        /// </summary>
        private static string IconDataUri()
        {
            using (System.Drawing.Bitmap bmp = Icon(128))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        }

        // ----- download -----

        private HttpWebRequest Request(string url, bool fromSource)
        {
            // Allows 20 s for the response and 60 s per read or write. Credentials go only to
            // source requests, and only when Run has set a name, which happens in cloud mode.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "Heroica-Installer/1.1";
            request.Timeout = 20000;
            request.ReadWriteTimeout = 60000;
            request.KeepAlive = false;
            if (fromSource && name != null)
            {
                request.Headers["X-Heroica-Name"] = name;
                request.Headers["X-Heroica-Code"] = code;
            }
            return request;
        }

        /// <summary>
        /// Reads the whole body into memory; used for the manifest, its signature and the loader
        /// JSON, not for jars.
        /// </summary>
        private byte[] Fetch(string url, bool fromSource)
        {
            try
            {
                using (var response = (HttpWebResponse)Request(url, fromSource).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
            catch (WebException e)
            {
                throw Explain(e, fromSource);
            }
        }

        /// <summary>
        /// Set by Run in cloud mode and read by Request and Explain; they stay null for server
        /// installs.
        /// </summary>
        private string name, code;

        /// <summary>
        /// Non-source failures keep the raw message. In cloud mode, 403 means the code was rejected
        /// and 404 means files are not published yet. For a game server, 404 means the server has
        /// no installer files.
        /// </summary>
        private InstallException Explain(WebException e, bool fromSource)
        {
            var response = e.Response as HttpWebResponse;
            if (!fromSource) return new InstallException(e.Message);
            if (name != null)
            {
                if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
                    return new InstallException("접속 코드를 받아 주지 않았어요. 서버 주인에게 코드가 아직 쓸 수 있는 건지 물어봐 주세요.");
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    return new InstallException("설치 파일이 아직 올라와 있지 않아요. 조금 뒤에 다시 시도해 주세요.");
                return new InstallException("업데이트 서버에 연결할 수 없어요. 인터넷 연결을 확인해 주세요.\n(" + e.Message + ")");
            }
            if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                return new InstallException("이 서버에는 아직 설치 파일이 없어요. 서버 주인에게 Heroica를 최신으로 업데이트해 달라고 해 주세요.");
            return new InstallException("서버에 연결할 수 없어요. 서버가 켜져 있는지, 주소가 맞는지 확인해 주세요.\n(" + e.Message + ")");
        }

        /// <summary>
        /// Resumes from an existing .part file when the server allows it. Example: 3 MB already
        /// saved of a 10 MB jar asks for bytes from 3145728; a 206 reply appends, and any other
        /// reply rewrites from zero.
        /// </summary>
        private void Download(string url, string part, ModFile mod)
        {
            try
            {
                long done = File.Exists(part) ? new FileInfo(part).Length : 0;
                if (done >= mod.Size) done = 0; // stale larger than the file

                HttpWebRequest request = Request(url, true);
                if (done > 0) request.AddRange(done); // a proxy may ignore this

                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (var sha = SHA256.Create())
                {
                    // A full 200 reply means the server ignored the range, so FileMode.Create
                    // below truncates the part file and starts over.
                    if (response.StatusCode != HttpStatusCode.PartialContent) done = 0;

                    var buffer = new byte[64 * 1024];
                    long counted = 0;
                    if (done > 0)
                    {
                        // Re-read what we already have so the final hash
                        // covers the whole file.
                        using (var old = File.OpenRead(part))
                        {
                            int n;
                            // Feeds the saved bytes through the hash, since SHA-256 cannot be
                            // resumed from a stored state.
                            while (counted < done && (n = old.Read(buffer, 0, (int)Math.Min(buffer.Length, done - counted))) > 0)
                            {
                                sha.TransformBlock(buffer, 0, n, null, 0);
                                counted += n;
                            }
                        }
                        // done >> 20 converts bytes to whole MB, so 3145728 logs as 3.
                        Log("resuming " + mod.Name + " at " + (done >> 20) + " MB");
                    }

                    using (var file = new FileStream(part, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                        Receive(input, file, sha, counted, mod);
                }
            }
            catch (WebException e)
            {
                // The server answered with an error: drop the partial file
                // so the next attempt starts clean. Transport errors keep
                // it for a resume.
                if (e.Response != null) TryDelete(part);
                throw Explain(e, true);
            }
            catch (IOException e)
            {
                // The part file is kept, so the next attempt resumes from it.
                throw new InstallException("내려받다가 끊겼어요: " + mod.Name + "\n설치를 다시 누르면 이어서 받아요.\n(" + e.Message + ")");
            }
            catch (InstallException)
            {
                // Reached when Receive finds a wrong size or hash; the bad data is removed so a
                // retry does not resume from it.
                TryDelete(part);
                throw;
            }
        }

        /// <summary>
        /// done starts at the resumed byte count, so progress and the final size check cover the
        /// whole file, not just this response.
        /// </summary>
        private void Receive(Stream stream, FileStream file, SHA256 sha, long done, ModFile mod)
        {
            var buffer = new byte[64 * 1024];
            int tick = Environment.TickCount;
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                file.Write(buffer, 0, n);
                sha.TransformBlock(buffer, 0, n, null, 0);
                done += n;
                // Progress is reported at most about every 100 ms. The int subtraction stays
                // correct when TickCount wraps.
                if (Environment.TickCount - tick > 100)
                {
                    tick = Environment.TickCount;
                    Progress(done, mod.Size);
                }
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            Progress(done, mod.Size);

            // Both the total size and the hash must match the manifest.
            if (done != mod.Size || Hex(sha.Hash) != mod.Sha256)
                throw new InstallException("받은 파일이 망가졌어요: " + mod.Name + "\n설치를 다시 눌러 주세요.");
        }

        private static void TryDelete(string file)
        {
            // Deletion is best effort; any failure, a missing file included, is ignored.
            try { File.Delete(file); } catch (Exception) { }
        }

        /// <summary>
        /// Gives the same lowercase hex form as Receive, for comparison with the manifest.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return Hex(sha.ComputeHash(stream));
        }

        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Two lowercase digits per byte, so a 32-byte SHA-256 becomes 64 characters.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
