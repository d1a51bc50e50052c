using System;
using System.IO;

namespace Heroica
{
    internal class Options
    {
        public string Server = Defaults.Server;
        public string Cloud = Defaults.Cloud;
        public string Name;
        public string Code;
        public string MinecraftDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
        public string GameDir;
        public int MemoryGb = Installer.DefaultMemory();

        // An update server set means a cloud install; otherwise the game server is the source.
        public bool FromCloud()
        {
            return (Cloud ?? "").Trim().Length > 0;
        }

        // The game folder defaults to one named after the launcher profile.
        public string Game()
        {
            return GameDir ?? Path.Combine(MinecraftDir, "heroica");
        }
    }
}
