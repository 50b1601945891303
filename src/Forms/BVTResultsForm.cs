namespace IV_Play.Forms
{
    /// <summary>
    /// Shows the verification (BVT) report (F10). The caller sizes and places it from the text box.
    /// </summary>
    public class BVTResultsForm : Form
    {
        public BVTResultsForm(string results)
        {
            Text = "BVT Results";
            Icon = Properties.Resources.IV_Play_Icon;
            ShowInTaskbar = false;
            KeyPreview = true;
            KeyUp += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };

            Controls.Add(new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = SettingsManager.info_font ?? new Font("Consolas", 9),
                Text = results
            });
        }
    }
}
