/*
 * Builds a read-only properties window for one game: a two-column label/value grid filled from the
 * game's fields, a derived driver status summary and a shortened ROM list. Most rows go through a
 * local helper that skips empty values, while the status rows, host software status and ROM rows
 * are added directly and so appear even when their text is empty. The status logic splits
 * pipe-separated driver and feature text, maps each status to a token, and combines them into
 * Working, Partially Working or Not Working. Once the form is shown, its height is fitted to the
 * rows and focus moves to the Name value. A nested grid subclass paints cell backgrounds and
 * selection itself from the style colors, including their alpha.
 */
using IV_Play.Classes;
using IV_Play.Data;
using IV_Play.Data.Models;
using System.Text;

namespace IV_Play
{
    public class PropertiesView : Form
    {
        /// <summary>
        /// Set from settings only in the game constructor; the parameterless constructor leaves it
        /// false.
        /// </summary>
        private bool _debugMode;
        private readonly System.Resources.ResourceManager _rm;
        /// <summary>
        /// Writes with a "[PV]" prefix, and only when debug mode was on at construction.
        /// </summary>
        private void LogDebug(string message)
        {
            if (_debugMode)
            {
                Logger.WriteToLog($"[PV] {message}");
            }
        }

        /// <summary>
        /// Builds nothing: no grid, no title, and _rm stays null.
        /// </summary>
        public PropertiesView()
        {
        }

        /// <summary>
        /// Everything on the form is built here from the game, which must not be null; the
        /// background image is stretched over the form.
        /// </summary>
        public PropertiesView(Game game, Image backgroundImage)
        {
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            _debugMode = SettingsManager.debug_mode;
            // Strings come from the "IV_Play.PropertiesView" resources of this assembly; a few
            // lookups below add an English fallback for when a key returns null.
            _rm = new System.Resources.ResourceManager("IV_Play.PropertiesView", System.Reflection.Assembly.GetExecutingAssembly());
            // The title resource is a format string whose {0} receives the game description.
            Text = string.Format(_rm.GetString("Form_Title") ?? "IV/Play {0} Properties", game.Description);
            Icon = Properties.Resources.IV_Play_Icon;
            Font = SettingsManager.game_list_font;
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form see Escape even while the grid has focus.
            KeyPreview = true;
            KeyUp += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                    Close();
            };

            BackgroundImage = backgroundImage;
            BackgroundImageLayout = ImageLayout.Stretch;

            // Data grid in this form:
            var grid = new BgDataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                ShowCellToolTips = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                BorderStyle = BorderStyle.None,
                ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single,
                CellBorderStyle = DataGridViewCellBorderStyle.Single,
                EnableHeadersVisualStyles = false,
                BackgroundColor = Color.Black,
                GridColor = Color.FromArgb(100, 100, 100),
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableWithoutHeaderText,
                Font = Font,
                ColumnHeadersDefaultCellStyle = {
                    BackColor = Color.Black,
                    ForeColor = Color.White,
                    Font = new Font(Font, FontStyle.Bold)
                },
                DefaultCellStyle = {
                    BackColor = Color.FromArgb(50, 0, 0, 0),
                    ForeColor = Color.White,
                    SelectionBackColor = Color.FromArgb(100, 80, 120, 180),
                    SelectionForeColor = Color.White,
                    WrapMode = DataGridViewTriState.True
                }
            };

            // Add columns
            grid.Columns.Add("Property", _rm.GetString("Column_Property"));
            // The column names "Property" and "Value" are the keys used just below; the header
            // text comes from resources.
            grid.Columns.Add("Value", _rm.GetString("Column_Value"));

            var propCol = grid.Columns["Property"];
            var valCol = grid.Columns["Value"];
            // The label column takes the width of its widest cell and the value column fills the
            // rest, wrapping long text through the default WrapMode.
            propCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            valCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            // Returns the localized Yes or No text; the null-forgiving operator assumes both
            // resources exist.
            string BoolText(bool v) => v ? _rm.GetString("Boolean_Yes")! : _rm.GetString("Boolean_No")!;

            // Add each property
            void AddRow(string label, string? val)
            {
                // Null or empty values produce no row; BoolText rows therefore show up whenever
                // the Yes and No resources are non-empty.
                if (!string.IsNullOrEmpty(val))
                    grid.Rows.Add(label, val);
            }

            // Only a current cell whose Tag holds a string is handled here; any other cell falls
            // through to the grid's own copy, which leaves out header text.
            grid.KeyDown += (s, e) =>
            {
                // Ctrl+C copies the full value kept in the cell's tag, if it has one
                if (e.Control && e.KeyCode == Keys.C)
                {
                    var cell = grid.CurrentCell;
                    if (cell != null)
                    {
                        if (cell.Tag is string rawValue)
                        {
                            Clipboard.SetText(rawValue);
                            e.Handled = true;
                        }
                    }
                }
            };

            AddRow(_rm.GetString("Label_Description"), game.Description);
            AddRow(_rm.GetString("Label_Manufacturer"), game.Manufacturer);
            // Replace removes every "fav_" in the name, not only a leading one, e.g. "fav_pacman"
            // becomes "pacman".
            AddRow(_rm.GetString("Label_Name"), game.Name.Replace("fav_", ""));
            AddRow(_rm.GetString("Label_Year"), game.Year);
            AddRow(_rm.GetString("Label_CloneOf"), game.Cloneof);
            AddRow(_rm.GetString("Label_RomSetOf"), game.Romof);
            AddRow(_rm.GetString("Label_SourceFile"), game.SourceFile);
            // The comparison with "yes" is exact and case-sensitive, so null or any other text
            // shows No.
            AddRow(_rm.GetString("Label_IsBios"), BoolText(game.Isbios == "yes"));
            AddRow(_rm.GetString("Label_MechanicalGame"), BoolText(game.Ismechanical == "yes"));
            AddRow(_rm.GetString("Label_GraphicsType"), game.DisplayType);
            AddRow(_rm.GetString("Label_Colors"), game.Colors);
            AddRow(_rm.GetString("Label_RequiresSamples"), BoolText(game.UsesSamples));
            AddRow(_rm.GetString("Label_LightgunSupport"), BoolText(game.HasLightgun));
            AddRow(_rm.GetString("Label_MixedMonitors"), BoolText(game.HasMixedMonitors));

            // Combined Driver Status rows
            AddStatusRows(grid, game);

            // The raw save state text is shown here; AddStatusRows separately maps it to a token
            // for the details row.
            AddRow(_rm.GetString("Label_SaveStateSupport"), game.SaveState);
            AddRow(_rm.GetString("Label_SoftwareLists"), BoolText(game.HasSoftList));
            // "a|b" is shown as "a | b"; a null list stays null through ?. and the row is skipped.
            AddRow(_rm.GetString("Label_AvailableLists"), game.SoftlistName?.Replace("|", " | "));
            // The host system and software status rows appear only when a parent system name is
            // set.
            if (!string.IsNullOrEmpty(game.ParentSystemName))
            {
                // Try to find the accompanying description
                var parentMachine = DatabaseManager.AllMachines.FirstOrDefault(m => m.Name.Equals(game.ParentSystemName, StringComparison.OrdinalIgnoreCase));
                // The lookup is a case-insensitive linear scan that takes the first match; with no
                // match or an empty description the bare name is shown, otherwise e.g. "nes
                // (description)".
                string? parentDescription = parentMachine?.Description;
                string parentDisplay = !string.IsNullOrEmpty(parentDescription)
                    ? $"{game.ParentSystemName} ({parentDescription})"
                    : game.ParentSystemName;

                // The software status row right after this one bypasses AddRow, so it is always
                // added in this block, with its value text green when the game works and red when
                // it does not.
                AddRow(_rm.GetString("Label_HostSystem") ?? "Host System", parentDisplay);

                // Show software (game) working status so the user can gauge expectations early
                int statusRow = grid.Rows.Add(_rm.GetString("Label_SoftwareStatus") ?? "Software Status", BoolText(game.Working));
                // Color the value cell: green if working, red if not working
                grid.Rows[statusRow].Cells[1].Style.ForeColor = game.Working ? Color.LightGreen : Color.Red;
            }
            AddRow(_rm.GetString("Label_Input"), game.Input);
            AddRow(_rm.GetString("Label_Display"), game.Display);
            AddRow(_rm.GetString("Label_CPU"), game.CPU);
            AddRow(_rm.GetString("Label_Sound"), game.Sound);

            // Show the ROM list in one multiline cell
            string romAll = game.Roms ?? "";
            // Each line of the ROM list is one entry
            string[] romLines = romAll.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The row first gets the full text, even when it is empty; splitting on both '\r' and
            // '\n' with empty entries removed makes a CRLF count as one line and drops blank
            // lines.
            int romRow = grid.Rows.Add(_rm.GetString("Label_Roms"), romAll);
            // For example, with a limit of 20 and 25 lines, 20 lines are kept and the overflow
            // text receives 5.
            if (romLines.Length > Constants.PROPERTIES_MAX_ROMS_TO_SHOW)
            {
                var sb = new System.Text.StringBuilder();
                for (int li = 0; li < Constants.PROPERTIES_MAX_ROMS_TO_SHOW; li++)
                    sb.AppendLine(romLines[li]);
                // The Roms_More resource is a format string whose {0} receives the number of
                // hidden lines.
                sb.AppendFormat(_rm.GetString("Roms_More")!, romLines.Length - Constants.PROPERTIES_MAX_ROMS_TO_SHOW);
                grid.Rows[romRow].Cells[1].Value = sb.ToString();
                // Keep the full original string available for clipboard copy
                grid.Rows[romRow].Cells[1].Tag = game.Roms;
            }

            // Don't forget to add the grid to the form!
            Controls.Add(grid);
            // Sizing waits for Shown so that row heights are measured with the final layout and
            // font.
            Shown += (s, e) =>
            {
                // The view has been shown, so calculate explicit row heights at 100%
                grid.AutoResizeRows(DataGridViewAutoSizeRowsMode.AllCells);
                // Now that explicit row heights are set, size the form to a sensible height (cap to working area)
                int totalHeight = grid.ColumnHeadersHeight + grid.Rows.Cast<DataGridViewRow>().Sum(r => r.Height);
                // The width is fixed, and the height is the header plus all row heights plus the
                // window frame plus 10 pixels, capped at the screen's working area; e.g. header 25
                // + rows 600 + frame 39 + 10 = 674.
                this.Width = 1041;
                this.Height = Math.Min(totalHeight + (this.Height - this.ClientSize.Height) + 10, Screen.FromControl(this).WorkingArea.Height);
                this.CenterToParent();
                // The Name row is found by comparing label text with the same resource string; if
                // that row was skipped as empty, no cell gets selected and the grid is not
                // focused.
                var labelName = this._rm.GetString("Label_Name");
                for (int ri = 0; ri < grid.Rows.Count; ri++)
                {
                    if (grid.Rows[ri].Cells[0].Value?.ToString() == labelName)
                    {
                        grid.CurrentCell = grid.Rows[ri].Cells[1];
                        grid.Focus();
                        break;
                    }
                }
            };
        }
        /// <summary>
        /// Adds a "Status" row and a "Status Details" row, both with English labels, colored by the
        /// combined result; it runs between the Mixed Monitors and Save State rows, which sets
        /// where they appear.
        /// </summary>
        private void AddStatusRows(DataGridView grid, Game game)
        {
            // Helper: normalize free-text status to token
            string NormalizeStatus(string? raw)
            {
                // Missing text becomes "Unknown", which is later treated as OK; unrecognized
                // values are title-cased, e.g. "partially good" becomes "Partially Good".
                if (string.IsNullOrWhiteSpace(raw))
                    return "Unknown";
                string s = raw.Trim().ToLowerInvariant();
                if (s == "good" || s == "ok" || s == "supported") return "OK";
                if (s == "imperfect") return "Imperfect";
                if (s == "unemulated") return "Unemulated";
                if (s == "preliminary") return "Preliminary";
                if (s == "unimplemented") return "Unimplemented";
                return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s);
            }

            string driver = game.DriverInfo ?? "";

            // For driver text such as "Graphic: good | Sound: imperfect", returns the trimmed text
            // after the first colon of the first segment starting with label plus ":"
            // (case-insensitive); a segment with nothing after the colon is passed over.
            string ExtractDriverField(string label)
            {
                if (String.IsNullOrEmpty(driver)) return "";
                var parts = driver.Split('|');
                foreach (var part in parts)
                {
                    var t = part.Trim();
                    if (t.StartsWith(label + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        int c = t.IndexOf(':');
                        if (c >= 0 && c + 1 < t.Length)
                            return t.Substring(c + 1).Trim();
                    }
                }
                return "";
            }
            // Start with driver statuses as fallback
            string features = game.Features ?? "";
            // Driver statuses are only fallbacks; graphics and sound are replaced below when the
            // feature text names them.
            string gfxNorm = NormalizeStatus(ExtractDriverField("Graphic"));
            string sndNorm = NormalizeStatus(ExtractDriverField("Sound"));
            string emuNorm = NormalizeStatus(ExtractDriverField("Emulation"));
            // When there is no Emulation field, the general Status field is used for the emulation
            // token.
            if (emuNorm == "Unknown")
                emuNorm = NormalizeStatus(ExtractDriverField("Status")); // fallback to Status if only general status present
            string cockNorm = NormalizeStatus(ExtractDriverField("Cocktail"));
            // The game's own save state text takes priority over the driver's "Save State" field.
            string saveNorm = !string.IsNullOrEmpty(game.SaveState)
                ? NormalizeStatus(game.SaveState)
                : NormalizeStatus(ExtractDriverField("Save State"));

            // Parse <feature> tokens: e.g. type=graphics status=unemulated
            // Also dynamically extract any other feature types present (protection, speaker, microphone, lan, tilt, etc.)
            var featureStatuses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Features are '|'-separated segments of key=value tokens split on space, comma or
            // semicolon, e.g. "type=sound status=imperfect" stores Sound as Imperfect.
            if (!string.IsNullOrEmpty(features))
            {
                foreach (var part in features.Split(['|'], StringSplitOptions.RemoveEmptyEntries))
                {
                    string? type = null;
                    string? overallStatus = null;
                    foreach (var kvp in part.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Splitting at most in two means only the first '=' separates key from
                        // value.
                        var pair = kvp.Split(['='], 2);
                        if (pair.Length != 2) continue;
                        var key = pair[0].Trim().ToLowerInvariant();
                        var val = pair[1].Trim();
                        // A "status" token always overwrites, while "overall" only fills an empty
                        // status, so status wins in either order.
                        if (key == "type") type = val;
                        else if (key == "status") overallStatus = val;
                        else if (key == "overall" && string.IsNullOrEmpty(overallStatus)) overallStatus = val;
                    }
                    // Segments without a type are ignored.
                    if (string.IsNullOrEmpty(type)) continue;
                    // Known types get fixed casing and others are title-cased, e.g. "microphone"
                    // becomes "Microphone"; with the case-insensitive dictionary, a repeated type
                    // keeps the last segment's status.
                    string normType = type.ToLowerInvariant() switch
                    {
                        "graphics" => "Graphics",
                        "sound" => "Sound",
                        "lan" => "LAN",
                        "protection" => "Protection",
                        _ => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(type.ToLowerInvariant())
                    };
                    featureStatuses[normType] = NormalizeStatus(overallStatus);
                }
            }
            // If XML features provide graphics/sound statuses use them (authoritative for those categories)
            if (featureStatuses.TryGetValue("Graphics", out var gfxFeat)) gfxNorm = gfxFeat;
            // When a feature entry exists for graphics or sound, it replaces the status taken from
            // the driver text.
            if (featureStatuses.TryGetValue("Sound", out var sndFeat)) sndNorm = sndFeat;
            // Protection and LAN stay null when absent; null keeps them out of the problem check
            // and out of the details.
            featureStatuses.TryGetValue("Protection", out var protFeat);
            featureStatuses.TryGetValue("LAN", out var lanFeat);

            // A status that could not be determined is shown as OK and not counted as a problem.
            if (gfxNorm == "Unknown") gfxNorm = "OK";
            if (sndNorm == "Unknown") sndNorm = "OK";
            if (emuNorm == "Unknown") emuNorm = "OK";
            if (cockNorm == "Unknown") cockNorm = "OK";
            if (saveNorm == "Unknown") saveNorm = "OK";
            if (lanFeat == "Unknown") lanFeat = "OK";
            if (protFeat == "Unknown") protFeat = "OK";

            // Graphics, sound and cocktail count when not OK, emulation only when Imperfect or
            // Preliminary, and save state never counts. Other feature types are compared without
            // the Unknown-to-OK mapping, so a feature with no status counts.
            bool anyProblem = (gfxNorm != "OK") || (sndNorm != "OK") || (cockNorm != "OK") || (emuNorm == "Imperfect") || (emuNorm == "Preliminary")
                || (lanFeat != null && lanFeat != "OK") || (protFeat != null && protFeat != "OK") ||
                featureStatuses.Any(kvp =>
                {
                    var key = kvp.Key;
                    if (key.Equals("Graphics", StringComparison.OrdinalIgnoreCase)) return false;
                    if (key.Equals("Sound", StringComparison.OrdinalIgnoreCase)) return false;
                    if (key.Equals("Protection", StringComparison.OrdinalIgnoreCase)) return false;
                    if (key.Equals("LAN", StringComparison.OrdinalIgnoreCase)) return false;
                    return kvp.Value != "OK";
                });

            string status;
            Color bgColor;

            // A game that does not work is Not Working (red) whatever the details say; a working
            // game with, e.g., sound Imperfect is Partially Working (orange).
            if (!game.Working)
            {
                status = "Not Working";
                bgColor = Color.Red;
            }
            else if (anyProblem)
            {
                status = "Partially Working";
                bgColor = Color.Orange;
            }
            else
            {
                status = "Working";
                bgColor = Color.LightGreen;
            }

            // The chosen color is applied as the text color of both cells, which are also made
            // bold.
            int statusRowIndex = grid.Rows.Add("Status", status);
            grid.Rows[statusRowIndex].Cells[0].Style.Font = new Font(grid.DefaultCellStyle.Font, FontStyle.Bold);
            grid.Rows[statusRowIndex].Cells[1].Style.Font = new Font(grid.DefaultCellStyle.Font, FontStyle.Bold);
            grid.Rows[statusRowIndex].Cells[0].Style.ForeColor = bgColor;
            grid.Rows[statusRowIndex].Cells[1].Style.ForeColor = bgColor;

            // Details
            var details = new StringBuilder();
            // Graphics, sound, cocktail, emulation and save state are always listed; protection
            // and LAN appear only when a feature entry named them.
            details.AppendLine($"Graphics: {gfxNorm}");
            details.AppendLine($"Sound: {sndNorm}");
            details.AppendLine($"Cocktail: {cockNorm}");
            if (protFeat != null) details.AppendLine($"Protection: {protFeat}");
            if (lanFeat != null) details.AppendLine($"LAN: {lanFeat}");
            details.AppendLine($"Emulation Core: {emuNorm}");
            details.AppendLine($"Save State: {saveNorm}");
            // Bad dump detection from XML
            if (game.HasBadDumps) details.AppendLine("Bad Dump(s): Yes");
            // No dump (missing file) detection
            if (game.HasNoDumps) details.AppendLine("No Dump(s): Yes");
            // Any additional features
            var additional = featureStatuses.Keys
                .Where(k => !k.Equals("Graphics", StringComparison.OrdinalIgnoreCase)
                         && !k.Equals("Sound", StringComparison.OrdinalIgnoreCase)
                         && !k.Equals("Protection", StringComparison.OrdinalIgnoreCase)
                         && !k.Equals("LAN", StringComparison.OrdinalIgnoreCase))
                .OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // The remaining feature types come in case-insensitive culture order, with Unknown
            // shown as OK here.
            foreach (var add in additional)
            {
                var val = featureStatuses[add];
                if (val == "Unknown") val = "OK";
                details.AppendLine($"{add}: {val}");
            }

            // TrimEnd drops the final newline left by AppendLine, so the wrapped cell ends without
            // a blank line.
            int detailsRow = grid.Rows.Add("Status Details", details.ToString().TrimEnd());
            grid.Rows[detailsRow].Cells[0].Style.ForeColor = bgColor;
            grid.Rows[detailsRow].Cells[1].Style.ForeColor = bgColor;
        }

        /// <summary>
        /// Grid that paints its own cell backgrounds so that the partly transparent style colors
        /// are used as set.
        /// </summary>
        private class BgDataGridView : DataGridView
        {
            public BgDataGridView()
            {
                // Redraw on resize and enable double buffering
                SetStyle(ControlStyles.ResizeRedraw, true);
                // Double buffering limits flicker, and ResizeRedraw repaints the whole control
                // when its size changes.
                DoubleBuffered = true;

                // Handles every header and data cell except row headers and the top-left corner,
                // which keep default painting.
                this.CellPainting += (s, e) =>
                {
                    // Skip row header cells
                    if (e.RowIndex < -1 || e.ColumnIndex < 0)
                        return;

                    // Row index -1 is the column header row: black fill, the header content, then
                    // bottom and right lines in the grid color.
                    if (e.RowIndex == -1)
                    {
                        // Header cell - Draw a solid black background
                        e.Graphics?.FillRectangle(Brushes.Black, e.CellBounds);
                        e.PaintContent(e.CellBounds);
                        using (Pen gridPen = new(GridColor))
                        {
                            e.Graphics?.DrawLine(gridPen, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                            e.Graphics?.DrawLine(gridPen, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                        }
                    }
                    else
                    {
                        // Fill entire cell background
                        using (SolidBrush backBrush = new(e.CellStyle.BackColor))
                        {
                            // The cell's back color is filled first and, for a selected cell, the
                            // selection color is layered on top; the grid then paints only the
                            // border and foreground, so its own background and selection drawing
                            // do not cover these fills.
                            e.Graphics?.FillRectangle(backBrush, e.CellBounds);
                        }

                        // If this cell is selected, draw selection highlight (transparent blue)
                        if ((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
                        {
                            using SolidBrush selBrush = new(e.CellStyle.SelectionBackColor);
                            e.Graphics?.FillRectangle(selBrush, e.CellBounds);
                        }

                        // Paint the cell content + borders manually
                        e.Paint(e.CellBounds, DataGridViewPaintParts.Border | DataGridViewPaintParts.ContentForeground);
                    }

                    // Mark as handled so DGV skips default painting
                    e.Handled = true;
                };
            }
        }
    }
}
