/*
 * Builds a modal dialog whose query box is the single piece of shared state: picking a history
 * entry or example writes into it, and Accept copies its trimmed text into Filter. Callers use
 * ShowDialog(owner, currentFilter), which seeds the box before the window opens, and read Filter
 * only when the result is OK.
 */
using IV_Play.Classes;

namespace IV_Play
{
    /// <summary>
    /// The filter dialog (Ctrl+F): a query box, the recent filters (filter_history) and the
    /// FilterExamples library by category. Picking a recent filter or an example puts it in the
    /// box; a double-click also accepts it. OK returns the query in Filter.
    /// </summary>
    public class FilterDialog : Form
    {
        private readonly TextBox _queryBox;
        private readonly ListBox _historyList;
        private readonly TreeView _examplesTree;

        /// <summary>
        /// Only Accept sets this, so a cancelled dialog leaves whatever it held before, which is ""
        /// for a new dialog.
        /// </summary>
        public string Filter { get; private set; } = "";

        public FilterDialog()
        {
            Text = "Filter";
            Icon = Properties.Resources.IV_Play_Icon;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(600, 560);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(45, 45, 48);
            ForeColor = Color.Gainsboro;
            Padding = new Padding(10);

            // info_font may be null, so Consolas 9 is the fallback; the three list controls share
            // this one font object.
            var font = SettingsManager.info_font ?? new Font("Consolas", 9);
            _queryBox = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = font
            };
            _historyList = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = font,
                IntegralHeight = false
            };
            _examplesTree = new TreeView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(20, 20, 20),
                ForeColor = SettingsManager.info_font_color,
                Font = font,
                HideSelection = false
            };

            // The history is kept newest first, separated by "|".
            foreach (var entry in SettingsManager.filter_history.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                // Trim lets a history stored as "a | b" still give "a" and "b".
                _historyList.Items.Add(entry.Trim());
            }

            // Categories spell "&" as "&&" for mnemonic text; a tree node shows text as it is.
            foreach (var group in FilterExamples.Library.GroupBy(ex => ex.Category ?? ""))
            {
                // Examples with no category are grouped under "", which gives a category node with
                // empty text.
                var categoryNode = _examplesTree.Nodes.Add(group.Key.Replace("&&", "&"));
                foreach (var example in group)
                {
                    // Only example nodes carry a Tag, so the selection and double-click handlers
                    // skip category nodes; an example with no description shows its query.
                    categoryNode.Nodes.Add(new TreeNode(example.Description ?? example.Query) { Tag = example });
                }
            }
            _examplesTree.ExpandAll();
            // ExpandAll can leave the tree scrolled, so the first category is scrolled back into
            // view; the guard covers an empty library.
            if (_examplesTree.Nodes.Count > 0) _examplesTree.Nodes[0].EnsureVisible();

            _historyList.SelectedIndexChanged += (s, e) =>
            {
                // SelectedItem is null when the selection is cleared, and the pattern test then
                // leaves the box alone.
                if (_historyList.SelectedItem is string entry) _queryBox.Text = entry;
            };
            _historyList.DoubleClick += (s, e) => Accept();
            _examplesTree.AfterSelect += (s, e) =>
            {
                if (e.Node?.Tag is FilterExample example) _queryBox.Text = example.Query;
            };
            _examplesTree.NodeMouseDoubleClick += (s, e) =>
            {
                // The first click of the double-click has already selected the node and filled the
                // box, so Accept reads that query.
                if (e.Node?.Tag is FilterExample) Accept();
            };

            var okButton = new Button { Text = "OK", AutoSize = true, FlatStyle = FlatStyle.Flat };
            // Cancel closes the dialog through its DialogResult without calling Accept; as
            // CancelButton it also answers Escape.
            var cancelButton = new Button { Text = "Cancel", AutoSize = true, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            okButton.Click += (s, e) => Accept();
            // OK has no DialogResult of its own, so Enter and clicks both go through Accept, which
            // trims the text before closing.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // The flow runs right to left, so Cancel, added first, sits at the right edge with OK
            // to its left.
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the history list has a fixed height of 70 px; the examples tree in row 5 takes
            // the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = "Filter:", AutoSize = true }, 0, 0);
            layout.Controls.Add(_queryBox, 0, 1);
            layout.Controls.Add(new Label { Text = "Recent filters:", AutoSize = true }, 0, 2);
            layout.Controls.Add(_historyList, 0, 3);
            layout.Controls.Add(new Label { Text = "Examples:", AutoSize = true }, 0, 4);
            layout.Controls.Add(_examplesTree, 0, 5);
            layout.Controls.Add(buttons, 0, 6);
            Controls.Add(layout);
        }

        /// <summary>
        /// Shows the dialog with the current filter in the query box.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner, string currentFilter)
        {
            // A null filter shows as empty, and the text is selected so that typing replaces it.
            _queryBox.Text = currentFilter ?? "";
            _queryBox.SelectAll();
            ActiveControl = _queryBox;
            return ShowDialog(owner);
        }

        private void Accept()
        {
            Filter = _queryBox.Text.Trim();
            // Setting DialogResult on a modal form closes it, and the base ShowDialog then returns
            // OK.
            DialogResult = DialogResult.OK;
        }
    }
}
