/*
 * Tests for Install that build fake game folders in a fresh temporary directory. They check
 * detection messages, refusals, the report text and Steam library scanning. GameFolder supplies
 * the directory, helpers that write a PE header, a manifest or a proxy-like bink file, and a
 * snapshot of file names and hashes that proves an operation changed nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

// Install'un hash önbelleği ve kayıt defteri testler arasında paylaşılır.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrYama.Tests
{
    // Geçici klasörde sahte oyun klasörü: PE başlıklı exe, appxmanifest.xml, bink2w64.dll.
    public class GameFolder : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty folder, and
        /// Dispose removes it with everything inside.
        /// </summary>
        protected readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tryama-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        protected void Put(string name, byte[] data) { File.WriteAllBytes(Path.Combine(dir, name), data); }

        protected void Manifest(string folder, string name, string version)
        {
            File.WriteAllText(Path.Combine(folder, "appxmanifest.xml"), "<Package><Identity Name=\"" + name + "\" Publisher=\"CN=x\" Version=\"" + version + "\" /></Package>");
        }

        // PE32+ başlığı: imza 0x80'de, zaman damgası +8'de, SizeOfImage isteğe bağlı başlığın 56. baytında.
        protected static void Exe(string folder, long stamp, long size)
        {
            // Offset 60 points to 0x80. The COFF header follows the signature at 0x84, the
            // optional header starts at 0x84+20 = 0x98 with magic 0x20B, and SizeOfImage lands at
            // 0x98+56 = 0xD0.
            byte[] h = new byte[512];
            h[0] = (byte)'M'; h[1] = (byte)'Z'; h[60] = 0x80; h[0x80] = (byte)'P'; h[0x81] = (byte)'E';
            BitConverter.GetBytes((uint)stamp).CopyTo(h, 0x88);
            BitConverter.GetBytes((ushort)0x20B).CopyTo(h, 0x98);
            BitConverter.GetBytes((uint)size).CopyTo(h, 0xD0);
            File.WriteAllBytes(Path.Combine(folder, "ModernWarfare.exe"), h);
        }

        /// <summary>
        /// Starts with MZ and carries the name bink2w64_mwi_original.dll, the backup file that
        /// later tests create beside it.
        /// </summary>
        protected static readonly byte[] Proxy = Encoding.ASCII.GetBytes("MZ....bink2w64_mwi_original.dll");

        /// <summary>
        /// Lists only top-level files, sorted by path, so comparing two snapshots catches any
        /// added, removed or rewritten file but not changes in subfolders.
        /// </summary>
        protected string Files() { return string.Join("|", Directory.GetFiles(dir).OrderBy(f => f).Select(f => f + " " + Install.Sha256(File.ReadAllBytes(f)))); }
    }

    public class InstallTests : GameFolder
    {
        [Fact]
        public void DetectRefusesMissingFolderAndFolderWithoutGame()
        {
            Assert.Equal("Klasör bulunamadı.", Install.Detect(Path.Combine(dir, "yok")).Message);
            Detection d = Install.Detect(dir);
            Assert.False(d.Ok);
            Assert.Contains("İçinde ModernWarfare.exe olan klasörü seçin", d.Message);
        }

        [Fact]
        public void DetectTakesContentFolderAndNamesOtherPackageVersion()
        {
            string content = Directory.CreateDirectory(Path.Combine(dir, "Content")).FullName;
            Exe(content, 0, 0);
            Manifest(content, Install.PACKAGE_NAME, "1.0.8.0");
            // Passing the parent folder with a trailing slash must still yield the Content
            // subfolder as Root.
            Detection d = Install.Detect(dir + "/");
            Assert.Equal(content, d.Root);
            Assert.False(d.Ok);
            Assert.Contains("sürüm uyuşmuyor (1.0.8.0, beklenen 1.0.9.0)", d.Message);
        }

        [Theory]
        [InlineData("Xbox", 0L, 0L, "Xbox uygulamasından oyunu onarın")]
        [InlineData("Steam", Install.STEAM_TIMESTAMP, Install.STEAM_IMAGE_SIZE, "Steam'de oyunun dosyalarını doğrulayın")]
        [InlineData("Battle.net", Install.BATTLENET_TIMESTAMP, Install.BATTLENET_IMAGE_SIZE, "Tara ve Onar")]
        [InlineData("Korsan", Install.KORSAN_TIMESTAMP, Install.KORSAN_IMAGE_SIZE, "paketten geri koyun")]
        [InlineData("Korsan", Install.KORSAN2021_TIMESTAMP, Install.KORSAN2021_IMAGE_SIZE, "paketten geri koyun")]
        public void DetectTellsEachBuildAndItsRepairWhenBinkIsMissing(string store, long stamp, long size, string repair)
        {
            // Only the Xbox case gets a matching manifest; the other builds are told apart by exe
            // stamp and image size alone. No case has a bink2w64.dll.
            Exe(dir, stamp, size);
            if (store == "Xbox") Manifest(dir, Install.PACKAGE_NAME, Install.PACKAGE_VERSION);
            Detection d = Install.Detect(dir);
            Assert.Equal(store, d.Store);
            Assert.False(d.Ok);
            Assert.StartsWith("bink2w64.dll eksik. ", d.Message);
            Assert.Contains(repair, d.Message);
        }

        [Fact]
        public void DetectRefusesUnknownBuildAndTellsSteamApart()
        {
            // Başka paketin manifesti exe başlığına düşer; zaman damgası ile boyut aynı derlemeden olmalı.
            Manifest(dir, "Baska.Paket", Install.PACKAGE_VERSION);
            Exe(dir, Install.STEAM_TIMESTAMP, Install.KORSAN_IMAGE_SIZE);
            Assert.Contains("bu sürüm desteklenmiyor", Install.Detect(dir).Message);
            // The file holds one byte; the test expects its presence alone to change the message.
            Put("steam_api64.dll", new byte[1]);
            Assert.Contains("Steam sürümü bulundu ama oyunun derlemesi uyuşmuyor", Install.Detect(dir).Message);
        }

        [Fact]
        public void DetectRefusesForeignBinkPatchWithoutBackupAndChangedBackup()
        {
            Exe(dir, Install.STEAM_TIMESTAMP, Install.STEAM_IMAGE_SIZE);
            // Three states are checked in order on the same folder: an unknown DLL starting with
            // MZ, then the proxy with no backup, then the proxy with a backup whose content
            // differs.
            Put("bink2w64.dll", new byte[] { (byte)'M', (byte)'Z', 0 });
            Assert.Contains("tanınmayan bir dosya", Install.Detect(dir).Message);
            Put("bink2w64.dll", Proxy);
            Assert.StartsWith("Yama kurulu ama özgün dosyanın yedeği yok. Steam'de", Install.Detect(dir).Message);
            Put("bink2w64_mwi_original.dll", new byte[] { 1 });
            Detection d = Install.Detect(dir);
            Assert.False(d.Ok);
            Assert.StartsWith("Yamanın yedeklediği özgün dosya değişmiş.", d.Message);
        }

        [Fact]
        public void OperationsThrowDetectsRefusalAndTouchNoFile()
        {
            Exe(dir, Install.STEAM_TIMESTAMP, Install.STEAM_IMAGE_SIZE);
            Put("bink2w64.dll", Proxy);
            // The snapshot and the expected message are taken before any operation runs. Each
            // refusal must therefore match Detect's message exactly and leave every file as it
            // was.
            string before = Files(), message = Install.Detect(dir).Message;
            var log = new List<string>();
            foreach (Action<string, Action<string>> op in new Action<string, Action<string>>[] { Install.Apply, Install.Disable, Install.Uninstall })
                Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => op(dir, log.Add)).Message);
            Assert.Empty(log);
            Assert.Equal(before, Files());
        }

        [Fact]
        public void PayloadRefusesThePlaceholder()
        {
            // Payload must fail with the message telling the user to download again.
            Assert.Equal("Kurulum dosyası bozulmuş. Yeniden indirin.", Assert.Throws<InvalidOperationException>(() => Install.Payload()).Message);
        }

        [Fact]
        public void ReportGivesFilesExeHeaderAndState()
        {
            Exe(dir, Install.BATTLENET_TIMESTAMP, Install.BATTLENET_IMAGE_SIZE);
            Put("bink2w64.dll", new byte[] { 1, 2, 3 });
            string r = Install.Report(dir);
            Assert.Contains("klasor: " + dir, r);
            Assert.Contains("appxmanifest.xml: yok", r);
            // The hash is the SHA-256 of the three bytes 1, 2, 3 written above, in lowercase hex.
            Assert.Contains("bink2w64.dll: 3 bayt, sha256 039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", r);
            // The header line shows the stamp in decimal and the image size in lowercase 0x hex,
            // with further fields after the bar.
            Assert.Contains("exe basligi: zaman damgasi 1776100781, bellek boyutu 0x21c7ba00 |", r);
            Assert.Contains("durum: uygun degil | bink2w64.dll tanınmayan bir dosya", r);
        }

        [Fact]
        public void ScanFindsSteamLibrariesThroughRegistryAndLibraryFolders()
        {
            string steam = Path.Combine(dir, "steam"), lib = Path.Combine(dir, "kutuphane");
            string a = Path.Combine(steam, "steamapps", "common", "Modern Warfare"), b = Path.Combine(lib, "steamapps", "common", "MW");
            foreach (string g in new[] { a, b }) Exe(Directory.CreateDirectory(g).FullName, 0, 0);
            // The vdf names a second library. A game found there shows that Scan follows
            // libraryfolders.vdf as well as the SteamPath registry value.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + lib + "\"\n\t}\n}\n");
            // Kayıt defterinde ilk eksik anahtar sonunda silinir; yoksa eski değer geri konur.
            string made = new[] { "Software", @"Software\Valve", @"Software\Valve\Steam" }.FirstOrDefault(n => { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(n)) return k == null; });
            object old = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
            try
            {
                List<string> found = Install.Scan();
                Assert.Contains(a, found);
                Assert.Contains(b, found);
            }
            finally
            {
                // When no key was created, the earlier SteamPath value is put back, or deleted if
                // there was none.
                if (made != null) Registry.CurrentUser.DeleteSubKeyTree(made);
                else using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", true))
                    if (old == null) k.DeleteValue("SteamPath"); else k.SetValue("SteamPath", old);
            }
        }
    }
}
