/*
 * Builds the setup window and runs one install from it. The constructor shows either a nickname
 * and access code or a server address, depending on Options.FromCloud, plus a memory field. A
 * click copies the inputs into the shared Options and starts an Installer on a background thread.
 * The installer's status and progress callbacks are posted back with BeginInvoke to ShowStatus and
 * ShowProgress, which only store fields and call Invalidate. OnPaint draws from those fields.
 * Finished turns the button into a close button, and Failed re-enables the inputs so the player
 * can retry; Demo drives the same methods without an installer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Heroica
{
    // The setup window. The header, the input labels, the status line and the progress bar are
    // painted by the form itself, so Control.DrawToBitmap shows them under Mono too; only the
    // inputs and the button are child controls.
    internal class MainForm : Form
    {
        private static readonly Color HeaderColor = Color.FromArgb(31, 42, 68);
        private static readonly Color AccentColor = Color.FromArgb(58, 110, 165);

        /// <summary>
        /// Shared with the installer thread; InstallClicked writes the typed values into it before
        /// that thread starts.
        /// </summary>
        private readonly Options options;
        private readonly Image picture = Art.Picture("heroica.png");
        private readonly Font titleFont = Art.Typeface(true, 26);
        private readonly Font textFont = Art.Typeface(false, 14);
        /// <summary>
        /// Each label's text and the top of its row; OnPaint draws the label 5 pixels lower so it
        /// lines up with the input.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> labels = new List<KeyValuePair<string, int>>();
        private readonly TextBox nameBox, codeBox, serverBox;
        private readonly NumericUpDown memoryBox;
        /// <summary>
        /// Tests press this button with PerformClick and read Enabled.
        /// </summary>
        internal readonly Button installButton;
        /// <summary>
        /// Top of the next input row; 116 puts the first row just below the 96-pixel header. Rows
        /// are 40 apart, so in cloud mode the rows sit at 116, 156 and 196, and the last one ends
        /// at 224, above the button at 240.
        /// </summary>
        private int nextRow = 116;

        /// <summary>
        /// Tests poll this text to see the outcome.
        /// </summary>
        internal string status = "";
        private bool statusError;
        /// <summary>
        /// With total at 0, OnPaint draws only the empty bar track.
        /// </summary>
        private long done, total;
        /// <summary>
        /// Once set, the next button click closes the window instead of installing.
        /// </summary>
        private bool finished;

        public MainForm(Options options)
        {
            this.options = options;
            Text = "Heroica 설치";
            Icon = Icon.FromHandle(Installer.Icon(32).GetHicon());
            Font = textFont;
            BackColor = Color.White;
            ClientSize = new Size(460, 390);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;

            // Only one set of boxes exists: nameBox and codeBox are null in server mode and
            // serverBox is null in cloud mode, so InstallClicked checks FromCloud again before
            // reading them.
            if (options.FromCloud())
            {
                nameBox = Row("마인크래프트 닉네임", new TextBox
                {
                    Text = string.IsNullOrEmpty(options.Name) ? Installer.LauncherName(options.MinecraftDir) : options.Name
                });
                codeBox = Row("접속 코드", new TextBox { Text = options.Code ?? "" });
            }
            else
            {
                serverBox = Row("서버 주소", new TextBox { Text = options.Server ?? "" });
            }
            memoryBox = Row("메모리 (GB)", new NumericUpDown { Minimum = 1, Maximum = 256 });
            // Assigning a Value outside Minimum..Maximum makes NumericUpDown throw, so the saved
            // amount is clamped first: 0 becomes 1, and 300 becomes 256.
            memoryBox.Value = Math.Max(memoryBox.Minimum, Math.Min(memoryBox.Maximum, options.MemoryGb));

            installButton = new Button { Text = "설치", Bounds = new Rectangle(336, 240, 100, 34) };
            installButton.Click += InstallClicked;
            Controls.Add(installButton);
            // Pressing Enter in any input clicks the install button.
            AcceptButton = installButton;
        }

        /// <summary>
        /// Adds an input at x 176 in the current row, records its label for painting and moves
        /// nextRow down 40.
        /// </summary>
        private T Row<T>(string label, T input) where T : Control
        {
            labels.Add(new KeyValuePair<string, int>(label, nextRow));
            input.Bounds = new Rectangle(176, nextRow, 260, 28);
            Controls.Add(input);
            nextRow += 40;
            return input;
        }

        private void InstallClicked(object sender, EventArgs e)
        {
            // After a finished install the same button reads as "close".
            if (finished)
            {
                Close();
                return;
            }
            if (options.FromCloud())
            {
                options.Name = nameBox.Text;
                options.Code = codeBox.Text;
            }
            else
            {
                options.Server = serverBox.Text;
            }
            options.MemoryGb = (int)memoryBox.Value;
            // Disables every child control, the button included, so no second install can start
            // while this one runs.
            SetInputs(false);
            ShowStatus("", false);

            Installer installer = new Installer();
            // These callbacks run on the worker thread; BeginInvoke queues the update on the UI
            // thread without making the installer wait.
            installer.Status = text => BeginInvoke((Action)(() => ShowStatus(text, false)));
            installer.Progress = (d, t) => BeginInvoke((Action)(() => ShowProgress(d, t)));
            installer.Log = Program.Log;
            new Thread(() =>
            {
                try
                {
                    installer.Run(options);
                    BeginInvoke((Action)(() => Finished(installer.Version)));
                }
                catch (Exception error)
                {
                    // As in the silent mode; the installer has already worded every refusal.
                    Program.Log("error: " + error.Message);
                    // The exception message goes to the player unchanged, so every refusal must
                    // already be worded for them.
                    BeginInvoke((Action)(() => Failed(error.Message)));
                }
            }) { IsBackground = true }.Start();
        }

        // Sample states for screenshots; nothing is read or fetched.
        public void Demo(string state)
        {
            // An unknown state changes nothing.
            switch (state)
            {
                case "working":
                    SetInputs(false);
                    ShowStatus("내려받는 중… (3/8) sodium-fabric-0.6.13+mc1.21.11.jar", false);
                    // Five of eight fills 5/8 of the 412-pixel track in a 460-wide window, so
                    // 257.5 pixels.
                    ShowProgress(5, 8);
                    break;
                case "done":
                    ShowStatus("설치 완료! (Heroica 1.2.0)", false);
                    // Finished appends its hint to the status set on the line before.
                    Finished("1.2.0");
                    break;
                case "error":
                    Failed("서버에 연결할 수 없어요. 서버가 켜져 있는지, 주소가 맞는지 확인해 주세요.");
                    break;
            }
        }

        private void Finished(string version)
        {
            finished = true;
            // The last installer message stays on the first line, and the launcher hint goes on a
            // new line below it.
            ShowStatus(status + "\n런처에서 Heroica 프로필(버전 " + version + ")을 골라 게임을 시작해 주세요.", false);
            installButton.Text = "닫기";
            // Only the button is re-enabled; the inputs stay disabled after a successful install.
            installButton.Enabled = true;
        }

        private void Failed(string message)
        {
            // A total of 0 clears the progress fill.
            ShowProgress(0, 0);
            ShowStatus(message, true);
            SetInputs(true);
        }

        private void SetInputs(bool enabled)
        {
            // Controls holds only the direct children, which are the input boxes and the button.
            foreach (Control control in Controls) control.Enabled = enabled;
        }

        private void ShowStatus(string text, bool error)
        {
            status = text;
            statusError = error;
            // Painting happens later in OnPaint; only these fields carry the state across.
            Invalidate();
        }

        private void ShowProgress(long done, long total)
        {
            this.done = done;
            this.total = total;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int width = ClientSize.Width;
            using (var header = new SolidBrush(HeaderColor))
                g.FillRectangle(header, 0, 0, width, 96);
            g.DrawImage(picture, 24, 16, 64, 64);
            g.DrawString("Heroica", titleFont, Brushes.White, 104, 18);
            g.DrawString("마인크래프트 모드팩을 공식 런처에 설치해요.", textFont, Brushes.Gainsboro, 106, 58);

            foreach (KeyValuePair<string, int> label in labels)
                g.DrawString(label.Key, textFont, Brushes.Black, 24, label.Value + 5);

            using (var brush = new SolidBrush(statusError ? Color.Firebrick : Color.DimGray))
                g.DrawString(status, textFont, brush, new RectangleF(24, 290, width - 48, 60));

            g.FillRectangle(Brushes.Gainsboro, 24, 362, width - 48, 8);
            // The fill width is (width - 48) * min(done, total) / total. Clamping done keeps the
            // fill inside the track, and the float division keeps fractions: 3 of 8 at width 460
            // gives 154.5 pixels.
            if (total > 0)
                using (var fill = new SolidBrush(AccentColor))
                    g.FillRectangle(fill, 24, 362, (width - 48) * Math.Min(done, total) / (float)total, 8);
        }
    }
}
