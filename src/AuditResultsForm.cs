using IV_Play.Classes;

namespace IV_Play
{
    /// <summary>
    /// Shows the asset audit report (F6) in the same read-only text view as the verification report.
    /// </summary>
    public class AuditResultsForm : Forms.BVTResultsForm
    {
        public AuditResultsForm(AuditResults results) : base(results.GenerateSummaryText())
        {
            Text = "Asset Audit Results";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 600);
            Controls.OfType<RichTextBox>().First().WordWrap = false;
        }
    }
}
