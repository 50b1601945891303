using IV_Play.Classes;

namespace IV_Play
{
    /// <summary>
    /// Shows the asset audit report (F6).
    /// </summary>
    public class AuditResultsForm : Form
    {
        public AuditResultsForm(AuditResults results)
        {
            Text = "Asset Audit Results";
            Icon = Properties.Resources.IV_Play_Icon;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 600);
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
                WordWrap = false,
                Text = results.GenerateSummaryText()
            });
        }
    }
}
