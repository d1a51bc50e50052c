/*
 * Unit tests of the installer's individual rules, each run directly without a network. They cover
 * server address normalisation, the nickname rule, access code compaction and refusal, picking a
 * nickname from launcher account files, manifest parsing, and Ed25519 verification against a
 * published vector. Launcher account files are written as small JSON documents into fresh folders.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Heroica
{
    public class RuleTests
    {
        [Fact]
        public void BaseUrlTakesEachFormOfAnAddress()
        {
            // Surrounding spaces are trimmed, and an address without a port gets 25565.
            Assert.Equal("http://play.example.com:25565", Installer.BaseUrl(" play.example.com "));
            Assert.Equal("http://play.example.com:25570", Installer.BaseUrl("play.example.com:25570"));
            // An uppercase scheme is accepted, and a trailing path is dropped.
            Assert.Equal("http://play.example.com:25570", Installer.BaseUrl("HTTP://play.example.com:25570/heroica/"));
            // A bracketed IPv6 address keeps its brackets and its port.
            Assert.Equal("http://[::1]:25570", Installer.BaseUrl("[::1]:25570"));
            Assert.Equal("http://[::1]:25565", Installer.BaseUrl("[::1]"));
            // A bare IPv6 address gains brackets and the default port 25565.
            Assert.Equal("http://[2001:db8::1]:25565", Installer.BaseUrl("2001:db8::1"));
            // 65536 is out of the port range, and "web" is not a number.
            Assert.StartsWith("서버 주소의 포트 번호가 이상해요",
                Assert.Throws<InstallException>(() => Installer.BaseUrl("host:65536")).Message);
            Assert.Throws<InstallException>(() => Installer.BaseUrl("host:web"));
            // A scheme with nothing after it counts as an empty address.
            Assert.Equal("서버 주소를 적어 주세요.", Assert.Throws<InstallException>(() => Installer.BaseUrl("http://")).Message);
        }

        [Fact]
        public void ValidNameFollowsThePlayerNameRule()
        {
            Assert.True(Installer.ValidName("Steve_Player"));
            // Exactly 16 characters pass and 17 fail. Hangul and a hyphen are both outside the
            // allowed characters.
            Assert.True(Installer.ValidName(new string('a', 16)));
            Assert.False(Installer.ValidName(new string('a', 17)));
            Assert.False(Installer.ValidName(""));
            Assert.False(Installer.ValidName("스티브"));
            Assert.False(Installer.ValidName("steve-1"));
        }

        [Fact]
        public void CodesAreCompactedAndForeignOnesRefused()
        {
            // Whitespace is removed wherever it appears, and the prefix is uppercased or added
            // when missing.
            Assert.Equal("HRPG-abcd", Installer.CompactCode(" hrpg-ab cd\n"));
            Assert.Equal("HRPG-abcd", Installer.CompactCode("ab cd"));
            // 63 bytes, and characters outside the code alphabet.
            Assert.Null(Installer.CodeKind("Steve_Player", "HRPG-" + new string('A', 84)));
            Assert.Null(Installer.CodeKind("Steve_Player", "HRPG-" + new string('A', 85) + "!"));
            Assert.Null(Installer.CodeKind("Steve_Player", "HRPG-" + new string('A', 85) + "가"));
            // A bare prefix with no payload is refused as well.
            Assert.Null(Installer.CodeKind("Steve_Player", "HRPG-"));
        }

        /// <summary>
        /// Builds an accounts file whose keys are id0, id1 and so on. For example, Accounts("id1",
        /// "First", "Active") marks the account named "Active" as active.
        /// </summary>
        private static string Accounts(string active, params string[] names)
        {
            return "{\"activeAccountLocalId\":\"" + active + "\",\"accounts\":{"
                + string.Join(",", names.Select((n, i) => "\"id" + i + "\":{\"minecraftProfile\":{\"name\":\"" + n + "\"}}"))
                + "}}";
        }

        [Fact]
        public void LauncherNamePrefersTheActiveValidAccount()
        {
            string dir = Fixture.Folder(false);
            // With no account files the name is empty.
            Assert.Equal("", Installer.LauncherName(dir));
            File.WriteAllText(Path.Combine(dir, "launcher_accounts_microsoft_store.json"), Accounts("id0", "Store_Player"));
            Assert.Equal("Store_Player", Installer.LauncherName(dir));
            string accounts = Path.Combine(dir, "launcher_accounts.json");
            // Once launcher_accounts.json exists, it is preferred over the store file.
            File.WriteAllText(accounts, Accounts("id1", "First", "Active"));
            Assert.Equal("Active", Installer.LauncherName(dir));
            File.WriteAllText(accounts, Accounts("id1", "First", "이름"));
            // If the active account's name breaks the nickname rule, the first valid name is used
            // instead.
            Assert.Equal("First", Installer.LauncherName(dir));
            Assert.Equal("Steve_Player", Installer.LauncherName(Path.Combine(Fixture.Root, "stubs", "minecraft")));
        }

        [Fact]
        public void ReleaseParseReadsTheManifestAndRefusesAnIncompleteOne()
        {
            Release release = Release.Parse(File.ReadAllText(Path.Combine(Fixture.Root, "stubs", "server", "heroica", "install.txt")));
            Assert.Equal("1.2.0", release.Version);
            Assert.Equal("1.21.11", release.Minecraft);
            Assert.Equal("0.18.2", release.Loader);
            ModFile mod = Assert.Single(release.Mods);
            Assert.Equal("hrpg-1.2.0.jar", mod.Name);
            Assert.Equal(12, mod.Size);
            Assert.Equal("76b342aab9ece6e55bd2ff1d2fd21409d45df9532bd3cf5f13a1c146103cd267", mod.Sha256);

            Assert.Equal("설치 정보를 읽을 수 없어요.",
                Assert.Throws<InstallException>(() => Release.Parse("version 1\nminecraft 1.21.11\n")).Message);
            // A three-character hash is refused like any other malformed line.
            Assert.Throws<InstallException>(() => Release.Parse("version 1\nminecraft 1.21.11\nloader 0.18.2\nmod abc 12 a.jar\n"));
        }

        private static byte[] Bytes(string hex)
        {
            // Each pair of hex digits becomes one byte; an odd trailing digit is dropped.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void Ed25519VerifiesTheRfc8032Vector()
        {
            // RFC 8032, section 7.1, TEST 2.
            byte[] key = Bytes("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
            byte[] signature = Bytes("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da"
                + "085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
            Assert.True(Ed25519.Verify(key, new byte[] { 0x72 }, signature));
            // Changing the one-byte message must make verification fail.
            Assert.False(Ed25519.Verify(key, new byte[] { 0x73 }, signature));
            // A signature one byte short must also fail verification.
            Assert.False(Ed25519.Verify(key, new byte[] { 0x72 }, signature.Take(63).ToArray()));
        }
    }
}
