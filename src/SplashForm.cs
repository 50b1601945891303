namespace IV_Play
{
    /// <summary>
    /// The window shown while the game list loads. Progress comes from the loading threads through
    /// UpdateProgress; MainForm closes it when the list is ready.
    /// </summary>
    public class SplashForm : Form
    {
        private readonly Label _lblStatus;
        private readonly ProgressBar _progressBar;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(480, 110);
            Padding = new Padding(20);
            BackColor = Color.FromArgb(45, 45, 48);
            ForeColor = Color.Gainsboro;
            Icon = Properties.Resources.IV_Play_Icon;

            _lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 11.25F, FontStyle.Regular, GraphicsUnit.Point, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Loading..."
            };

            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 14,
                Minimum = 0,
                Maximum = 100
            };

            Controls.Add(_lblStatus);
            Controls.Add(_progressBar);
        }

        /// <summary>
        /// Shows a progress message and percentage. Safe to call from any thread; calls that
        /// arrive after the splash has closed are ignored.
        /// </summary>
        public void UpdateProgress(string message, int percent)
        {
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateProgress(message, percent)));
                return;
            }

            _lblStatus.Text = message;
            _progressBar.Value = Math.Clamp(percent, 0, 100);
            // The main window is already shown while it loads; keep the splash above it.
            BringToFront();
            Update();
        }
    }
}
