/*
 * Turns command-line flags into Options, then either runs the Installer without a window or opens
 * MainForm. The windowless run logs to a file and returns 0 on success or 1 on error. The form can
 * first be put in a demo state, or drawn off-screen once to a PNG, after which the process exits.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Heroica
{
    internal static class Program
    {
        /// <summary>
        /// --log replaces this path while arguments are parsed, before Main logs anything.
        /// </summary>
        static string logFile = Path.Combine(Path.GetTempPath(), "heroica-install.log");

        public static void Log(string line)
        {
            try
            {
                File.AppendAllText(logFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch (Exception)
            {
                // A broken log must never break an install.
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Options o = new Options();
            bool silent = false;
            string demo = null;
            string screenshot = null;
            string cloudOverride = null;
            bool emptied = false;

            for (int i = 0; i < args.Length; i++)
            {
                // Value flags read the following argument and then skip it with i += 1; for
                // example, --name x --silent sets Name to x at i = 0 and resumes at i = 2. A value
                // flag given last gets null, and unknown arguments are ignored.
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--silent": silent = true; break;
                    // emptied only records that --server appeared, for the cloud rule below.
                    case "--server": o.Server = next; emptied = true; i += 1; break;
                    case "--cloud": cloudOverride = next; i += 1; break;
                    case "--name": o.Name = next; i += 1; break;
                    case "--code": o.Code = next; i += 1; break;
                    case "--minecraft-dir": o.MinecraftDir = next; i += 1; break;
                    case "--game-dir": o.GameDir = next; i += 1; break;
                    // A missing or non-numeric value keeps the default.
                    case "--memory": o.MemoryGb = int.TryParse(next, out int gb) ? gb : o.MemoryGb; i += 1; break;
                    case "--log": logFile = next; i += 1; break;
                    case "--screenshot": screenshot = next; i += 1; break;
                    case "--demo": demo = next; i += 1; break;
                }
            }

            // An explicit --cloud wins regardless of the order of the flags.
            if (cloudOverride != null)
            {
                o.Cloud = cloudOverride;
            }
            else if (emptied)
            {
                // --server without --cloud clears the cloud.
                o.Cloud = "";
            }

            if (silent)
            {
                Installer installer = new Installer();
                // With no window, status messages and log lines both go to the log file.
                installer.Status = Log;
                installer.Log = Log;
                try
                {
                    installer.Run(o);
                    return 0;
                }
                catch (Exception e)
                {
                    Log("error: " + e.Message);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm(o);

            if (demo != null)
            {
                form.Demo(demo);
            }

            if (screenshot != null)
            {
                // Render off-screen after the form has laid itself out.
                form.StartPosition = FormStartPosition.Manual;
                // Placed far off any screen, so the capture happens without the form appearing on
                // a monitor.
                form.Location = new System.Drawing.Point(-20000, -20000);
                form.ShowInTaskbar = false;
                form.Shown += delegate
                {
                    // Lets pending layout and paint messages run before the form is copied into
                    // the bitmap.
                    Application.DoEvents();
                    using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(form.Width, form.Height))
                    {
                        form.DrawToBitmap(bitmap, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                        bitmap.Save(screenshot, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // Exits the process directly with code 0, so Application.Run never returns
                    // normally in this mode.
                    Environment.Exit(0);
                };
            }

            Application.Run(form);
            return 0;
        }
    }
}
