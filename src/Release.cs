/*
 * Reads the release manifest into a Release line by line. Blank lines are skipped, and any other
 * line that does not match one of the four forms stops the whole parse with the same player-facing
 * refusal. Version, Minecraft and Loader must all appear, while zero mod lines is accepted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Heroica
{
    /// <summary>
    /// The values of one mod line, in the manifest's own order of hash, size and file name.
    /// </summary>
    internal class ModFile
    {
        public string Name;
        public long Size;
        public string Sha256;
    }

    // The verified manifest install.txt: "version V", "minecraft V", "loader V", then a
    // "mod SHA256 SIZE FILENAME" line a jar.
    internal class Release
    {
        public string Version;
        public string Minecraft;
        public string Loader;
        public List<ModFile> Mods = new List<ModFile>();

        public static Release Parse(string text)
        {
            var release = new Release();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // Splitting into at most 4 parts keeps spaces in the file name, so "mod <hash> 12
                // my mod.jar" gives the name "my mod.jar". A keyword line with extra words, such
                // as "version 1 x", has 3 parts and is refused.
                string[] parts = line.Split(new[] { ' ' }, 4);
                long size;
                // A repeated keyword line overwrites the earlier value, while repeated mod lines
                // are all kept.
                if (parts.Length == 2 && parts[0] == "version") release.Version = parts[1];
                else if (parts.Length == 2 && parts[0] == "minecraft") release.Minecraft = parts[1];
                else if (parts.Length == 2 && parts[0] == "loader") release.Loader = parts[1];
                else if (parts.Length == 4 && parts[0] == "mod" && parts[1].Length == 64
                    && parts[1].All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                    && long.TryParse(parts[2], out size) && size >= 0)
                    release.Mods.Add(new ModFile { Sha256 = parts[1], Size = size, Name = parts[3] });
                else throw new InstallException("설치 정보를 읽을 수 없어요.");
            }
            // Missing header lines get the same refusal as malformed ones.
            if (release.Version == null || release.Minecraft == null || release.Loader == null)
                throw new InstallException("설치 정보를 읽을 수 없어요.");
            return release;
        }
    }
}
