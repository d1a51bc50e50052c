/*
 * Compile-time constants for the default server and cloud settings.
 */
namespace Heroica
{
    internal static class Defaults
    {
        public const string Server = "";
        public const string Cloud = "https://heroica-update.example";
    }
}
