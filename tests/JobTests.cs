/*
 * End-to-end tests of the installer. Silent runs go through the real entry point with a log file,
 * and the tests then read that log. LocalServer instances stand in for the game or cloud server
 * and record which paths the installer fetched. One test drives MainForm in-process by pumping its
 * message loop. Another starts the installer under mono to take a screenshot of a demo state.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Heroica
{
    public class JobTests
    {
        /// <summary>
        /// The refusal expected when the stubs server's manifest signature does not verify.
        /// </summary>
        private const string SignatureRefused = "서버가 보낸 설치 정보의 서명이 맞지 않아요.";

        private static string SilentLog(params string[] args)
        {
            string log = Path.Combine(Fixture.Folder(false), "install.log");
            string[] all = new string[args.Length + 3];
            all[0] = "--silent";
            all[1] = "--log";
            all[2] = log;
            args.CopyTo(all, 3);
            Assert.Equal(1, Fixture.Main(all));
            return File.ReadAllText(log);
        }

        [Fact]
        public void SilentCloudInstallRefusesACodeThatIsNotTheNames()
        {
            // The launcher files are present, so the launcher check does not get in the way of the
            // name and code checks.
            string minecraft = Fixture.Folder(true);
            using (var cloud = new LocalServer(null))
            {
                string cloudUrl = "http://" + cloud.Address;
                Assert.Contains("이 접속 코드는 Steve_Player 님의 코드가 아니에요.", SilentLog("--cloud", cloudUrl,
                    "--minecraft-dir", minecraft, "--name", "Steve_Player", "--code", "HRPG-" + new string('A', 86)));
                // A name of a single space counts as no name.
                Assert.Contains("error: 마인크래프트 닉네임을 적어 주세요.", SilentLog("--cloud", cloudUrl,
                    "--minecraft-dir", minecraft, "--name", " ", "--code", "HRPG-AAAA"));
                // Name and code are refused before any network round trip.
                Assert.Empty(cloud.Requests);
            }
        }

        [Fact]
        public void SilentServerInstallRefusesAManifestThatIsNotSigned()
        {
            using (var server = new LocalServer(Path.Combine(Fixture.Root, "stubs", "server")))
            {
                Assert.Contains("error: " + SignatureRefused,
                    SilentLog("--server", server.Address, "--minecraft-dir", Fixture.Folder(true)));
                // The exact list shows that the manifest is fetched, then its signature, and
                // nothing more after the refusal.
                Assert.Equal(new[] { "/heroica/install.txt", "/heroica/install.txt.sig" }, server.Requests);
            }
        }

        [Fact]
        public void SilentServerInstallWordsAMissingInstallAndAMissingLauncher()
        {
            using (var empty = new LocalServer(null))
            {
                // The empty server answers 404 to everything. The second run uses a folder without
                // launcher files and expects the launcher refusal instead.
                Assert.Contains("이 서버에는 아직 설치 파일이 없어요.",
                    SilentLog("--server", empty.Address, "--minecraft-dir", Fixture.Folder(true)));
                Assert.Contains("공식 마인크래프트 런처를 찾지 못했어요.",
                    SilentLog("--server", empty.Address, "--minecraft-dir", Fixture.Folder(false)));
            }
        }

        [Fact]
        public void WindowInstallAsksTheServerAndShowsItsRefusal()
        {
            using (var server = new LocalServer(Path.Combine(Fixture.Root, "stubs", "server")))
            using (var form = new MainForm(new Options { Cloud = "", Server = server.Address, MinecraftDir = Fixture.Folder(true) }))
            {
                form.Show();
                form.installButton.PerformClick();
                // Polls for up to 30 seconds. DoEvents lets the queued BeginInvoke updates from
                // the installer thread run.
                DateTime until = DateTime.Now.AddSeconds(30);
                while (!form.status.Contains(SignatureRefused) && DateTime.Now < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.Equal(new[] { "/heroica/install.txt", "/heroica/install.txt.sig" }, server.Requests);
                Assert.Contains(SignatureRefused, form.status);
                // Failed re-enables the controls, so the player can try again.
                Assert.True(form.installButton.Enabled);
            }
        }

        [Fact]
        public void ScreenshotOfADemoStateIsAPngOfTheWindow()
        {
            string file = Path.Combine(Fixture.Folder(false), "done.png");
            // The screenshot is taken in a separate mono process. Both paths are quoted in case
            // they contain spaces.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Installer).Assembly.Location + "\" --demo done --screenshot \"" + file + "\"")
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(start))
            {
                // The process must exit within 60 seconds.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            using (var form = new MainForm(new Options()))
            using (var image = Image.FromFile(file))
            {
                // The saved image must match the outer Size of a freshly built form.
                Assert.Equal(form.Size, image.Size);
            }
        }
    }
}
