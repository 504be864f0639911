/*
 * Detects a supported copy of the game in a folder and installs, disables or removes a replacement
 * bink2w64.dll there, keeping a hash-verified backup of the original. Detect is the hub: it
 * normalizes the folder, identifies the build from the package manifest or the executable's PE
 * header, and classifies the DLL by SHA-256. Apply, Disable, Uninstall and Report all start from
 * Detect, and the three changing operations then pass through Guard, which stops them when
 * detection failed or the game is running. Every file write goes through WriteVerified, which
 * stages a temporary file and hashes before and after swapping it in. Scan gathers candidate
 * folders from drive game roots, Steam libraries and uninstall registry entries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace TrYama
{
    internal static class Install
    {
        /// <summary>
        /// Compared with the Identity Name and Version read from appxmanifest.xml; only a matching
        /// name takes the Xbox route, and the version must then match this string exactly.
        /// </summary>
        public const string PACKAGE_NAME = "38985CA0.CODMW2019PCMSGame";
        public const string PACKAGE_VERSION = "1.0.9.0";
        /// <summary>
        /// Hash of the unmodified DLL: it decides Disabled versus NotInstalled, validates the
        /// backup file, and is the expected hash whenever the original is restored.
        /// </summary>
        public const string BINK_ORIGINAL_SHA256 = "6e3c89955583b82152f569aa044c1ea36bcb60954ebaa9cb14c13f23d36d162b";
        /// <summary>
        /// The embedded payload must inflate to exactly PAYLOAD_SIZE bytes with this hash; the same
        /// hash is what WriteVerified checks and what NeedsUpdate compares the installed DLL
        /// against.
        /// </summary>
        public const string PAYLOAD_SHA256 = "193b48e04c9fce909b5112da8b038bec1d0776936a432391658e6fcfc564a38b";
        public const long PAYLOAD_SIZE = 7238656L;

        /// <summary>
        /// Each timestamp/image-size pair is matched as a unit against the two values ExeHeader
        /// returns; a build is recognized only when both fields of one pair are equal.
        /// </summary>
        public const long STEAM_TIMESTAMP = 1776107598L;
        public const long STEAM_IMAGE_SIZE = 560435712L;
        public const long KORSAN_TIMESTAMP = 1715628539L; // 2024 derlemeleri
        public const long KORSAN_IMAGE_SIZE = 563084288L;
        public const long KORSAN2021_TIMESTAMP = 1624383270L; // 2021 Battle.net derlemesi
        public const long KORSAN2021_IMAGE_SIZE = 545366528L;
        public const long BATTLENET_TIMESTAMP = 1776100781L;
        public const long BATTLENET_IMAGE_SIZE = 566737408L;
        public const string GameName = "Call of Duty: Modern Warfare (2019)";
        /// <summary>
        /// Contains "Kaldir", so when the copy dropped under this name is launched,
        /// RunningAsUninstaller returns true.
        /// </summary>
        public const string UninstallerName = "Turkce Yamayi Kaldir.exe";

        private const string Exe = "ModernWarfare.exe";
        private const string Manifest = "appxmanifest.xml";
        private const string Bink = "bink2w64.dll";
        /// <summary>
        /// The presence of this file with the original hash is what separates the Disabled state
        /// from NotInstalled.
        /// </summary>
        private const string Backup = "bink2w64_mwi_original.dll";

        // hash her seferinde pek çok MB okuyordu; dosya boyutu+zaman aynıysa son hash yeterli
        static readonly Dictionary<string, string> HashCache = new Dictionary<string, string>();

        /// <summary>
        /// The key joins path, length and last-write ticks, so a file rewritten with a new size or
        /// time gets a fresh hash; entries are never removed during the process.
        /// </summary>
        public static string Sha256(string path)
        {
            var fi = new FileInfo(path);
            string key = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string cached;
            if (HashCache.TryGetValue(key, out cached)) return cached;
            // FileShare.ReadWrite lets the file be hashed even while another process holds it open
            // for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sha = SHA256.Create())
            {
                // Hex emits lowercase digits, which is the form of the stored hash constants, so
                // string equality works.
                string h = Hex(sha.ComputeHash(fs));
                HashCache[key] = h;
                return h;
            }
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 digest becomes a 64-character
        /// string.
        /// </summary>
        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// The same text as the backup file name without its extension; IsOurProxy searches a DLL
        /// for these bytes to recognize the patch's own file.
        /// </summary>
        static readonly byte[] ProxyMarker = Encoding.ASCII.GetBytes("bink2w64_mwi_original");

        /// <summary>
        /// Inflates the raw deflate resource fully into memory and rejects it unless both length
        /// and hash match. Apply calls this before writing anything, so a damaged resource aborts
        /// the install with the game folder untouched.
        /// </summary>
        public static byte[] Payload()
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var s = asm.GetManifestResourceStream("payload.z"))
            using (var ds = new DeflateStream(s, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                byte[] p = ms.ToArray();
                if (p.Length != PAYLOAD_SIZE || Sha256(p) != PAYLOAD_SHA256)
                    throw new InvalidOperationException("Kurulum dosyası bozulmuş. Yeniden indirin.");
                return p;
            }
        }

        /// <summary>
        /// A file counts as the patch only if it exists, is at most 32 MiB, starts with "MZ", is
        /// not the original DLL, and contains the marker bytes at any offset.
        /// </summary>
        static bool IsOurProxy(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > 32 * 1024 * 1024) return false;
            byte[] b = File.ReadAllBytes(path);   // büyüklük yukarıda sınırlandı
            if (b.Length < 2 || b[0] != 'M' || b[1] != 'Z') return false;
            // Checked before the marker search so the unmodified DLL can never be classified as
            // the patch, whatever bytes it contains.
            if (Sha256(b) == BINK_ORIGINAL_SHA256) return false;          // özgün dosyayı asla "yama" saymayalım
            // Plain byte-by-byte search: at each offset i it compares up to the marker's length
            // and returns on the first full match.
            for (int i = 0; i + ProxyMarker.Length <= b.Length; i++)
            {
                int j = 0;
                while (j < ProxyMarker.Length && b[i + j] == ProxyMarker[j]) j++;
                if (j == ProxyMarker.Length) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first listed process name found running, with ".exe" appended, or null.
        /// Handles are disposed right away because only the count is used.
        /// </summary>
        public static string RunningGame()
        {
            foreach (string p in GameProcesses)
            {
                Process[] ps = Process.GetProcessesByName(p);
                foreach (Process x in ps) x.Dispose();
                if (ps.Length > 0) return p + ".exe";
            }
            return null;
        }

        /// <summary>
        /// Null or empty input is returned unchanged. Otherwise whitespace and trailing slashes are
        /// trimmed, and if the exe is absent here but present in a Content subfolder, that
        /// subfolder is returned; e.g. "D:\XboxGames\Game\ " becomes "D:\XboxGames\Game\Content"
        /// when only Content holds the exe.
        /// </summary>
        public static string NormalizeRoot(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return dir;
            dir = dir.Trim().TrimEnd('\\', '/');
            if (!File.Exists(Path.Combine(dir, Exe)) && File.Exists(Path.Combine(dir, "Content", Exe)))
                return Path.Combine(dir, "Content");
            return dir;
        }

        // paketin Name/Version değerleri (appxmanifest.xml'deki Identity öğesinden)
        static string[] PackageIdentity(string root)
        {
            // Returns {Name, Version} from the first "<Identity" tag, with either element null if
            // its attribute is absent. Any exception, including a missing manifest or no '>' after
            // the tag, returns null.
            try
            {
                string m = File.ReadAllText(Path.Combine(root, Manifest));
                int i = m.IndexOf("<Identity", StringComparison.Ordinal);
                if (i < 0) return null;
                int end = m.IndexOf('>', i);
                string ident = m.Substring(i, end - i);
                return new string[] { XmlAttr(ident, "Name"), XmlAttr(ident, "Version") };
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads at most the first 4096 bytes, follows the PE offset stored at byte 60, requires
        /// the "PE\0\0" signature and the PE32+ magic 0x20B, and returns {TimeDateStamp at pe+8,
        /// SizeOfImage at pe+80}. Example: pe = 0x100 needs n ≥ 340, with the timestamp at 264 and
        /// SizeOfImage at 336. Returns null when the file is unreadable, too short, not PE or
        /// 32-bit.
        /// </summary>
        static long[] ExeHeader(string exe)
        {
            try
            {
                byte[] h = new byte[4096];
                int n;
                using (var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    n = fs.Read(h, 0, h.Length);
                if (n < 64 || h[0] != 'M' || h[1] != 'Z') return null;
                int pe = BitConverter.ToInt32(h, 60);
                if (pe < 0 || pe + 24 + 60 > n || h[pe] != 'P' || h[pe + 1] != 'E' || h[pe + 2] != 0 || h[pe + 3] != 0) return null;
                if (BitConverter.ToUInt16(h, pe + 24) != 0x20B) return null; // 64 bit
                return new long[] {
                    BitConverter.ToUInt32(h, pe + 8),          // derleme zamanı
                    BitConverter.ToUInt32(h, pe + 24 + 56)     // SizeOfImage
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps the store label to the repair hint embedded in Detect's error messages; any other
        /// label, Xbox included, gets the Xbox app instruction.
        /// </summary>
        static string Repair(Detection d)
        {
            if (d.Store == "Korsan") return @"Oyunun özgün bink2w64.dll dosyasını oyunu indirdiğiniz paketten geri koyun";
            if (d.Store == "Battle.net") return @"Battle.net'te oyunun dişli simgesinden Tara ve Onar'ı çalıştırın";
            if (d.Store == "Steam") return @"Steam'de oyunun dosyalarını doğrulayın (Özellikler > Yüklü Dosyalar > Oyun dosyalarının bütünlüğünü doğrula)";
            return @"Xbox uygulamasından oyunu onarın";
        }

        /// <summary>
        /// The leading space in the search text keeps an attribute whose name merely ends in the
        /// same letters from matching. Adding the name's length plus 3 skips the space, '=' and
        /// opening quote; for "Version" that lands on the value's first character.
        /// </summary>
        static string XmlAttr(string tag, string name)
        {
            int i = tag.IndexOf(" " + name + "=\"", StringComparison.Ordinal);
            if (i < 0) return null;
            i += name.Length + 3;
            int e = tag.IndexOf('"', i);
            return e < 0 ? null : tag.Substring(i, e - i);
        }

        /// <summary>
        /// Checks run in order: folder, exe, build, DLL present, backup integrity, DLL
        /// classification. Each failure sets Message and returns before Ok is set, so callers see
        /// Ok false with an explanation.
        /// </summary>
        public static Detection Detect(string dir)
        {
            var d = new Detection();
            d.Root = NormalizeRoot(dir);
            if (string.IsNullOrEmpty(d.Root) || !Directory.Exists(d.Root))
            { d.Message = "Klasör bulunamadı."; return d; }
            string exe = Path.Combine(d.Root, Exe);
            if (!File.Exists(exe))
            { d.Message = "Bu klasörde Modern Warfare (2019) bulunamadı. İçinde ModernWarfare.exe olan klasörü seçin (Xbox'ta Content klasörü)."; return d; }
            // Xbox/Game Pass derlemesi paket adı ve sürümüyle doğrulanır.
            string[] pkg = PackageIdentity(d.Root);
            // A matching package name takes priority: such a folder is never checked by PE header,
            // so a wrong version fails here even if the exe matched another build.
            if (pkg != null && pkg[0] == PACKAGE_NAME)
            {
                if (pkg[1] != PACKAGE_VERSION)
                { d.Message = "Modern Warfare (2019) bulundu ama sürüm uyuşmuyor (" + pkg[1] + ", beklenen " + PACKAGE_VERSION + "). Oyun güncellenmiş olabilir; bu yama yalnız desteklenen sürümde çalışır."; return d; }
                d.Store = "Xbox";
            }
            else
            {
                long[] hdr = ExeHeader(exe);
                // Only changes the wording of the unsupported-build message; it plays no part in
                // recognizing a build.
                bool steamApi = File.Exists(Path.Combine(d.Root, "steam_api64.dll"));
                if (hdr != null && hdr[0] == STEAM_TIMESTAMP && hdr[1] == STEAM_IMAGE_SIZE) d.Store = "Steam";
                else if (hdr != null && hdr[0] == BATTLENET_TIMESTAMP && hdr[1] == BATTLENET_IMAGE_SIZE) d.Store = "Battle.net";
                else if (hdr != null && ((hdr[0] == KORSAN_TIMESTAMP && hdr[1] == KORSAN_IMAGE_SIZE)
                                      || (hdr[0] == KORSAN2021_TIMESTAMP && hdr[1] == KORSAN2021_IMAGE_SIZE))) d.Store = "Korsan";
                else { d.Message = steamApi
                        ? "Modern Warfare (2019) Steam sürümü bulundu ama oyunun derlemesi uyuşmuyor. Oyun güncellenmiş olabilir; bu yama yalnız desteklenen derlemede çalışır."
                        : "Modern Warfare (2019) bulundu ama bu sürüm desteklenmiyor. Yama Xbox / PC Game Pass (" + PACKAGE_VERSION + "), Steam, güncel Battle.net ve korsan (2024 Steam ve 2021 Battle.net derlemeleri) sürümlerinde çalışır. Battle.net'te oyun güncellenmiş olabilir."; return d; }
            }
            string target = Path.Combine(d.Root, Bink), backup = Path.Combine(d.Root, Backup);
            if (!File.Exists(target))
            { d.Message = "bink2w64.dll eksik. " + Repair(d) + "."; return d; }
            // The backup is trusted only when its hash equals the original. Any other backup
            // content stops detection, so it can never be copied over the game DLL.
            bool backupOriginal = File.Exists(backup) && Sha256(backup) == BINK_ORIGINAL_SHA256;
            if (File.Exists(backup) && !backupOriginal)
            { d.Message = "Yamanın yedeklediği özgün dosya değişmiş. " + Repair(d) + ", sonra bink2w64_mwi_original.dll dosyasını silin."; return d; }
            string cur = Sha256(target);
            // Original DLL with a good backup is Disabled, and without a backup is NotInstalled. A
            // recognized patch with a good backup is Installed, and NeedsUpdate is set when it
            // differs from the current payload. A patch without a backup, or any unknown DLL, is
            // refused.
            if (cur == BINK_ORIGINAL_SHA256)
                d.State = backupOriginal ? PatchState.Disabled : PatchState.NotInstalled; // yedek tek başına "kurulu" sayılmaz
            else if (IsOurProxy(target))
            {
                if (!backupOriginal)
                { d.Message = "Yama kurulu ama özgün dosyanın yedeği yok. " + Repair(d) + "; bu yamayı kendiliğinden kaldırır."; return d; }
                d.State = PatchState.Installed;
                d.NeedsUpdate = (cur != PAYLOAD_SHA256);
            }
            else
            { d.Message = "bink2w64.dll tanınmayan bir dosya (başka bir mod olabilir). Ona dokunulmadı."; return d; }
            d.Ok = true;
            switch (d.State)
            {
                case PatchState.NotInstalled: d.Message = "Oyun hazır. Yama kurulabilir."; break;
                case PatchState.Disabled: d.Message = "Yama devre dışı. Yeniden etkinleştirilebilir."; break;
                default: d.Message = d.NeedsUpdate ? "Yamanın eski bir sürümü kurulu. Güncellenebilir." : "Türkçe yama kurulu ve etkin."; break;
            }
            return d;
        }

        // Yazılan dosya geri okunup hash'lenir; eski dosya hiçbir zaman silinmez, üzerine Replace edilir.
        private static void WriteVerified(string dest, byte[] data, string sha)
        {
            // The temp file sits beside dest, so Replace or Move stays within one folder; a
            // leftover from an earlier failed run is removed first.
            string tmp = dest + ".tryama.tmp";
            if (File.Exists(tmp)) File.Delete(tmp);
            try
            {
                File.WriteAllBytes(tmp, data);
                // Reading back and hashing the temp file catches a bad write before the existing
                // file is touched.
                if (Sha256(File.ReadAllBytes(tmp)) != sha) throw new IOException("Yazılan dosya doğrulanamadı: " + dest);
                if (File.Exists(dest))
                {
                    // kilitliyse Replace'ten önce hata ver
                    using (new FileStream(dest, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    // A null backup name means Replace keeps no copy of its own; the patch manages
                    // its own backup file.
                    File.Replace(tmp, dest, null);
                }
                else File.Move(tmp, dest);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
            // The final check hashes the destination itself, confirming that the swap produced the
            // expected content.
            if (Sha256(File.ReadAllBytes(dest)) != sha) throw new IOException("Dosya yazıldıktan sonra doğrulanamadı: " + dest);
        }

        /// <summary>
        /// Every changing operation calls this after Detect, so it never acts on an unrecognized
        /// folder or while the game process is running.
        /// </summary>
        static void Guard(Detection d)
        {
            if (!d.Ok) throw new InvalidOperationException(d.Message);
            string p = RunningGame();
            if (p != null) throw new InvalidOperationException("Oyun açık (" + p + "). Oyunu kapatıp tekrar deneyin.");
        }

        /// <summary>
        /// Refuses only when the current payload is already installed. NotInstalled first copies
        /// the live DLL to the backup, verified against the original hash; Disabled and outdated
        /// installs already have a verified backup, so they go straight to writing the payload.
        /// </summary>
        public static void Apply(string dir, Action<string> log)
        {
            Detection d = Detect(dir);
            Guard(d);
            if (d.State == PatchState.Installed && !d.NeedsUpdate) throw new InvalidOperationException("Yama zaten kurulu.");
            byte[] payload = Payload();
            string target = Path.Combine(d.Root, Bink), backup = Path.Combine(d.Root, Backup);
            bool wroteBackup = false;
            if (d.State == PatchState.NotInstalled)
            {
                log("Özgün Bink dosyası yedekleniyor...");
                WriteVerified(backup, File.ReadAllBytes(target), BINK_ORIGINAL_SHA256);
                wroteBackup = true;
            }
            try { log("Türkçe yama yazılıyor..."); WriteVerified(target, payload, PAYLOAD_SHA256); }
            catch
            {
                // yama yazılamadıysa ve asıl dosya hâlâ özgünse, bu kurulumda oluşturulan yedek silinir
                if (wroteBackup && Sha256(target) == BINK_ORIGINAL_SHA256 && File.Exists(backup)) File.Delete(backup);
                throw;
            }
            log("Kaldırıcı bırakılıyor...");
            DropUninstaller(d.Root);
            log("Kurulum doğrulandı.");
        }

        /// <summary>
        /// Copies the verified backup over the DLL and keeps the backup, so Detect then reports
        /// Disabled and Apply can re-enable without taking a new backup.
        /// </summary>
        public static void Disable(string dir, Action<string> log)
        {
            Detection d = Detect(dir);
            Guard(d);
            // Both Disabled and NotInstalled are rejected here.
            if (d.State != PatchState.Installed) throw new InvalidOperationException("Yama zaten etkin değil.");
            log(@"Özgün Bink dosyası geri konuyor...");
            string backup = Path.Combine(d.Root, Backup);
            WriteVerified(Path.Combine(d.Root, Bink), File.ReadAllBytes(backup), BINK_ORIGINAL_SHA256);
            log(@"Yama devre dışı. Kaldırıcıdan tek tıkla yeniden etkinleştirebilirsiniz.");
        }

        /// <summary>
        /// Installed states restore the backup first; Disabled already has the original in place.
        /// In both cases the backup is removed only after the target hashes as original, and then
        /// the uninstaller copy is removed.
        /// </summary>
        public static void Uninstall(string dir, Action<string> log)
        {
            Detection d = Detect(dir);
            Guard(d);
            if (d.State == PatchState.NotInstalled) throw new InvalidOperationException("Yama kurulu değil.");
            string target = Path.Combine(d.Root, Bink), backup = Path.Combine(d.Root, Backup);
            if (d.State == PatchState.Installed)   // Disabled'da özgün zaten yerinde
            {
                log("Özgün Bink dosyası geri konuyor...");
                WriteVerified(target, File.ReadAllBytes(backup), BINK_ORIGINAL_SHA256);
            }
            // Yedek yalnız asıl dosya özgün hâliyle doğrulanınca silinir.
            if (Sha256(target) != BINK_ORIGINAL_SHA256) throw new IOException("Özgün dosya doğrulanamadı; yedek silinmedi.");
            File.Delete(backup);
            log(@"Yedek silindi.");
            RemoveUninstaller(d.Root);
            log(@"Yama kaldırıldı. Oyun dosyaları özgün hâlinde.");
        }

        public static string UninstallerPath(string root) { return Path.Combine(root, UninstallerName); }

        // Kaldırıcı, kurulum programının oyun dizinine bırakılan kopyasıdır.
        private static void DropUninstaller(string root)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            string dest = UninstallerPath(root);
            if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase)) return;
            byte[] b = File.ReadAllBytes(self);
            WriteVerified(dest, b, Sha256(b));
        }

        // Yürütülen imaj kendisini silemez.
        private static void RemoveUninstaller(string root)
        {
            string exe = UninstallerPath(root);
            if (!File.Exists(exe)) return;
            string self = Assembly.GetExecutingAssembly().Location;
            if (string.Equals(Path.GetFullPath(self), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
            {
                // süreç çıkınca silinsin diye ping ile bekleyerek silmeyi en çok 60 kez dener
                var psi = new ProcessStartInfo("cmd.exe", "/c for /L %i in (1,1,60) do @(ping 127.0.0.1 -n 2 >nul & del /f /q \"" + exe + "\" 2>nul & if not exist \"" + exe + "\" exit)");
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                Process.Start(psi);
            }
            else File.Delete(exe);
        }

        public static bool RunningAsUninstaller()
        {
            // A case-insensitive substring test, so any executable name containing "kaldir"
            // counts.
            string name = Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            return name.IndexOf("Kaldir", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static string SelfRoot()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Each candidate becomes a full path without a trailing backslash, is kept only if the exe
        /// sits directly inside, and is deduplicated case-insensitively. Results come from drives,
        /// then Steam libraries, then uninstall entries; errors for one candidate or drive are
        /// ignored.
        /// </summary>
        public static List<string> Scan()
        {
            var found = new List<string>();
            Action<string> add = p =>
            {
                if (string.IsNullOrEmpty(p)) return;
                try
                {
                    p = Path.GetFullPath(p).TrimEnd('\\');
                    if (File.Exists(Path.Combine(p, Exe)) && !found.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase))) found.Add(p);
                }
                catch { }
            };
            foreach (DriveInfo drv in DriveInfo.GetDrives())
            {
                try
                {
                    if (drv.DriveType != DriveType.Fixed) continue;
                    var gameRoots = new List<string> { "XboxGames", "Games" };
                    // A folder name read from the drive's marker file is tried before "XboxGames"
                    // and "Games"; UTF-16 bytes spelling "Games" plus a trailing NUL become
                    // "Games".
                    string marker = Path.Combine(drv.RootDirectory.FullName, ".GamingRoot");
                    if (File.Exists(marker))
                    {
                        byte[] mb = File.ReadAllBytes(marker);
                        // marker: "RGBX" imzası, 8. bayttan sonra UTF-16 klasör adı
                        if (mb.Length > 8 && mb[0] == 'R' && mb[1] == 'G' && mb[2] == 'B' && mb[3] == 'X')
                            gameRoots.Insert(0, Encoding.Unicode.GetString(mb, 8, mb.Length - 8).TrimEnd('\0'));
                    }
                    foreach (string sub in gameRoots)
                    {
                        string d = Path.Combine(drv.RootDirectory.FullName, sub);
                        if (!Directory.Exists(d)) continue;
                        // The Content subfolder is offered before the game folder itself, so an
                        // Xbox layout is listed at the level that holds the exe.
                        foreach (string g in Directory.GetDirectories(d, "Call of Duty*")) { add(Path.Combine(g, "Content")); add(g); }
                    }
                }
                catch { }
            }
            foreach (string lib in SteamLibraries())
            {
                try
                {
                    string common = Path.Combine(lib, @"steamapps\common");
                    if (Directory.Exists(common)) foreach (string g in Directory.GetDirectories(common)) add(g);
                }
                catch { }
            }
            foreach (string loc in UninstallLocations()) add(loc);
            return found;
        }

        /// <summary>
        /// Each Steam root from the registry counts as a library itself, after forward slashes in
        /// SteamPath are turned into backslashes. Its libraryfolders.vdf lines are split on quotes:
        /// a line with "path" and "D:\\SteamLibrary" gives key "path" and the unescaped value
        /// "D:\SteamLibrary". Numeric keys whose value contains ":\" are accepted too, and
        /// duplicates are skipped by exact string match.
        /// </summary>
        private static IEnumerable<string> SteamLibraries()
        {
            var libs = new List<string>();
            var roots = new List<string>();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    if (k != null) roots.Add(((k.GetValue("SteamPath") as string) ?? "").Replace('/', '\\'));
            }
            catch { }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"))
                    if (k != null) roots.Add(k.GetValue("InstallPath") as string);
            }
            catch { }
            foreach (string r in roots)
            {
                if (string.IsNullOrEmpty(r)) continue;
                if (!libs.Contains(r)) libs.Add(r);
                try
                {
                    string vdf = Path.Combine(r, @"steamapps\libraryfolders.vdf");
                    if (!File.Exists(vdf)) continue;
                    foreach (string ln in File.ReadAllLines(vdf))
                    {
                        string[] parts = ln.Split('"');
                        if (parts.Length < 4) continue;
                        string key = parts[1], val = parts[3].Replace(@"\\", @"\");
                        bool libPath = key == "path" || (key.Length > 0 && char.IsDigit(key[0]) && val.Contains(":\\"));
                        if (libPath && !libs.Contains(val)) libs.Add(val);
                    }
                }
                catch { }
            }
            return libs;
        }

        // Görünen adında "Call of Duty" geçen her kaldırma kaydına bakılır
        private static IEnumerable<string> UninstallLocations()
        {
            // InstallLocation may be missing, so nulls can be added here; Scan's add ignores null
            // and empty entries.
            var res = new List<string>();
            string[] keys = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                              @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (string root in keys)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(root))
                    {
                        if (k == null) continue;
                        foreach (string sub in k.GetSubKeyNames())
                        using (RegistryKey s = k.OpenSubKey(sub))
                        {
                            string dn = s == null ? null : s.GetValue("DisplayName") as string;
                            if (dn != null && dn.IndexOf("Call of Duty", StringComparison.OrdinalIgnoreCase) >= 0)
                                res.Add(s.GetValue("InstallLocation") as string);
                        }
                    }
                }
                catch { }
            }
            return res;
        }

        /// <summary>
        /// Builds a diagnostic text: file sizes and hashes, package identity, PE header values
        /// beside every expected pair, the Detect result and any running game. "root ?? """ keeps
        /// each line printable when the folder is null.
        /// </summary>
        public static string Report(string dir)
        {
            var sb = new StringBuilder();
            string root = NormalizeRoot(dir);
            sb.AppendLine("klasor: " + root);
            foreach (string name in new string[] { Manifest, Bink, Backup, UninstallerName })
            {
                string path = Path.Combine(root ?? "", name);
                if (!File.Exists(path)) { sb.AppendLine(name + ": yok"); continue; }
                long size = new FileInfo(path).Length;
                sb.AppendLine(name + ": " + size + " bayt, sha256 " + Sha256(path));
            }
            string[] pkg = PackageIdentity(root ?? "");
            sb.AppendLine("paket: " + (pkg == null ? "okunamadi" : pkg[0] + " " + pkg[1])
                + " | beklenen " + PACKAGE_NAME + " " + PACKAGE_VERSION);
            long[] h = ExeHeader(Path.Combine(root ?? "", Exe));
            sb.AppendLine("exe basligi: " + (h == null ? "okunamadi" : ("zaman damgasi " + h[0] + ", bellek boyutu 0x" + h[1].ToString("x")))
                + " | Steam beklenen " + STEAM_TIMESTAMP + ", 0x" + STEAM_IMAGE_SIZE.ToString("x")
                + " | Battle.net beklenen " + BATTLENET_TIMESTAMP + ", 0x" + BATTLENET_IMAGE_SIZE.ToString("x")
                + " | korsan beklenen " + KORSAN_TIMESTAMP + ", 0x" + KORSAN_IMAGE_SIZE.ToString("x")
                + " ya da " + KORSAN2021_TIMESTAMP + ", 0x" + KORSAN2021_IMAGE_SIZE.ToString("x"));
            sb.AppendLine("beklenen ozgun bink sha256: " + BINK_ORIGINAL_SHA256);
            sb.AppendLine("yama sha256: " + PAYLOAD_SHA256);
            // Detect runs separately from the raw checks above, so the state line reports exactly
            // what an install attempt would see.
            Detection d = Detect(dir);
            sb.AppendLine("durum: " + (d.Ok ? d.State.ToString() : "uygun degil") + " | " + d.Message);
            sb.AppendLine("acik oyun sureci: " + (RunningGame() ?? "yok"));
            return sb.ToString();
        }

        private static readonly string[] GameProcesses = { "ModernWarfare" };
    }
}
