/*
 * Serves embedded manifest resources to the setup window: Picture decodes an image resource, and
 * two font files are loaded once by the static field initializers into private font collections.
 * Typeface picks the bold or medium collection and falls back to an installed system font when
 * loading produced nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Heroica
{
    // The setup window's artwork and typography live inside the launcher
    // assembly rather than loose on disk.
    internal static class Art
    {
        public static Image Picture(string name)
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // The copy is left open on purpose: an image from Image.FromStream needs its
                // stream for its whole life, while the resource stream closes here.
                MemoryStream copy = new MemoryStream();
                source.CopyTo(copy);
                copy.Position = 0;
                return Image.FromStream(copy);
            }
        }

        private static readonly PrivateFontCollection bold = Load("font_bold.ttf");
        private static readonly PrivateFontCollection medium = Load("font_medium.ttf");

        public static Font Typeface(bool strong, float size)
        {
            PrivateFontCollection collection = strong ? bold : medium;
            // Null means Load failed, for example because the resource is missing.
            if (collection == null || collection.Families.Length == 0)
            {
                // The window still stands without its typefaces.
                return new Font("Malgun Gothic", size, strong ? FontStyle.Bold : FontStyle.Regular,
                    GraphicsUnit.Pixel);
            }

            // The bold weight comes from the font file itself, so Regular is requested; only the
            // fallback asks for Bold.
            return new Font(collection.Families[0], size, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        private static PrivateFontCollection Load(string name)
        {
            try
            {
                byte[] data;
                using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (MemoryStream buffer = new MemoryStream())
                {
                    source.CopyTo(buffer);
                    data = buffer.ToArray();
                }

                // GDI+ reads the buffer lazily; it has to stay pinned while the
                // collection is alive.
                IntPtr pointer = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, pointer, data.Length);

                PrivateFontCollection collection = new PrivateFontCollection();
                collection.AddMemoryFont(pointer, data.Length);
                return collection;
            }
            catch (Exception)
            {
                // Any failure, including a missing resource whose null stream throws on CopyTo,
                // yields null instead of propagating.
                return null;
            }
        }
    }
}
