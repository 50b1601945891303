using System.ComponentModel;
using System.Reflection;

namespace IV_Play
{
    /// <summary>
    /// The settings dialog (F1). Shows SettingsManager's [Category] settings, one tab per category and one
    /// control per setting. OK writes them to SettingsManager and the settings file, Cancel leaves both as
    /// they were, and Reset to Defaults resets and writes every setting and closes with DialogResult.Yes.
    /// </summary>
    public class ConfigForm : Form
    {
        /// <summary>
        /// Raised with the image path when the background setting is changed to an existing image file, so
        /// the main window can preview it.
        /// </summary>
        public event Action<string> PreviewBackgroundChanged;

        // Each shown setting with the control that edits it
        private readonly List<(PropertyInfo Prop, Control Editor)> _editors = new List<(PropertyInfo, Control)>();

        public ConfigForm(Data.Models.MameInfo mameInfo, GameList gameList, Image background, string backgroundPath)
        {
            Text = mameInfo?.Version != null ? $"Settings ({mameInfo.Product} {mameInfo.Version})" : "Settings";
            Icon = Properties.Resources.IV_Play_Icon;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(640, 560);
            MinimizeBox = false;
            ShowInTaskbar = false;

            var tabs = new TabControl { Dock = DockStyle.Fill };

            // The same settings the settings file holds (WriteSettingsToFile), less the values it
            // derives or never writes.
            var settingsByCategory =
                from p in typeof(SettingsManager).GetProperties(BindingFlags.Public | BindingFlags.Static)
                where p.IsDefined(typeof(CategoryAttribute), false)
                  && p.GetSetMethod() != null
                  && p.Name != "scrollbar_thumb_active_color"
                  && p.Name != "BrightnessOverrideMode"
                  && p.Name != "debug_mode"
                group p by ((CategoryAttribute)p.GetCustomAttributes(typeof(CategoryAttribute), false).First()).Category into g
                orderby g.Key
                select g;

            foreach (var group in settingsByCategory)
            {
                var page = new TabPage(group.Key) { AutoScroll = true };
                int y = 8;
                foreach (var prop in group.OrderBy(p => p.Name))
                {
                    Control editor = CreateEditor(prop);
                    editor.Name = prop.Name;
                    editor.Location = new Point(240, y);
                    page.Controls.Add(new Label { Text = prop.Name, Location = new Point(8, y + 3), Size = new Size(228, 20) });
                    page.Controls.Add(editor);
                    _editors.Add((prop, editor));
                    y += 28;
                }
                tabs.TabPages.Add(page);
            }

            var okButton = new Button { Text = "OK", AutoSize = true };
            var cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            var resetButton = new Button { Text = "Reset to Defaults", AutoSize = true };
            okButton.Click += OkButton_Click;
            resetButton.Click += ResetButton_Click;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            buttons.Controls.Add(resetButton);

            Controls.Add(tabs);
            Controls.Add(buttons);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Makes the control that fits the setting's type: a check box for bool, a number box for int and
        /// float, a list for enums, and text for the rest (strings, key bindings, colours as "R,G,B", fonts).
        /// </summary>
        private Control CreateEditor(PropertyInfo prop)
        {
            object value = prop.GetValue(null);
            Type type = prop.PropertyType;

            if (type == typeof(bool))
                return new CheckBox { Checked = (bool)value, AutoSize = true };

            if (type == typeof(int) || type == typeof(float))
            {
                return new NumericUpDown
                {
                    Minimum = int.MinValue,
                    Maximum = int.MaxValue,
                    DecimalPlaces = type == typeof(float) ? 2 : 0,
                    Value = type == typeof(int) ? (int)value : (decimal)(float)value,
                    Width = 120
                };
            }

            if (type.IsEnum)
            {
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
                combo.Items.AddRange(Enum.GetNames(type));
                combo.SelectedItem = value.ToString();
                return combo;
            }

            var textBox = new TextBox { Text = ToText(value), Width = 350 };
            if (prop.Name == nameof(SettingsManager.bkground_image))
            {
                textBox.TextChanged += (s, e) =>
                {
                    if (File.Exists(textBox.Text))
                        PreviewBackgroundChanged?.Invoke(textBox.Text);
                };
            }
            return textBox;
        }

        /// <summary>
        /// The text form of a setting, as the settings file writes it.
        /// </summary>
        private static string ToText(object value)
        {
            if (value is Color color)
                return $"{color.R},{color.G},{color.B}";
            if (value is Font font)
                return new FontConverter().ConvertToString(font);
            return value?.ToString() ?? "";
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Only settings whose control differs from the current value are set.
            foreach (var (prop, editor) in _editors)
            {
                object current = prop.GetValue(null);
                try
                {
                    switch (editor)
                    {
                        case CheckBox checkBox:
                            if (checkBox.Checked != (bool)current) prop.SetValue(null, checkBox.Checked);
                            break;
                        case NumericUpDown number:
                            object numberValue = prop.PropertyType == typeof(int) ? (object)(int)number.Value : (float)number.Value;
                            if (!numberValue.Equals(current)) prop.SetValue(null, numberValue);
                            break;
                        case ComboBox combo:
                            if ((string)combo.SelectedItem != current.ToString()) prop.SetValue(null, Enum.Parse(prop.PropertyType, (string)combo.SelectedItem));
                            break;
                        default:
                            if (editor.Text == ToText(current)) break;
                            if (prop.PropertyType == typeof(Color))
                                prop.SetValue(null, SettingsManager.ParseColor(editor.Text));
                            else if (prop.PropertyType == typeof(Font))
                                prop.SetValue(null, new FontConverter().ConvertFromString(editor.Text));
                            else
                                prop.SetValue(null, editor.Text);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A value that does not parse keeps the setting as it was.
                    Logger.WriteToLog($"[Config] Could not apply '{prop.Name}' = '{editor.Text}': {ex.Message}");
                }
            }

            SettingsManager.WriteSettingsToFile();
            Logger.LogDebug("[Config] Settings applied and written to file.");

            DialogResult = DialogResult.OK;
            if (!Modal) Close();
        }

        private void ResetButton_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Reset all settings to their defaults?", "Reset to Defaults", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // MainForm applies the reset window geometry, then reloads the settings from the file.
            SettingsManager.ResetToDefaults(Owner);
            SettingsManager.WriteSettingsToFile();
            Logger.WriteToLog("[Config] Settings reset to defaults.");

            DialogResult = DialogResult.Yes;
        }

        /// <summary>
        /// BVT hook: flips every setting check box.
        /// </summary>
        public void BVT_ToggleAllBooleanCheckBoxes()
        {
            foreach (var checkBox in _editors.Select(x => x.Editor).OfType<CheckBox>())
                checkBox.Checked = !checkBox.Checked;
        }

        /// <summary>
        /// BVT hook: presses OK.
        /// </summary>
        public void BVT_ClickOK()
        {
            OkButton_Click(this, EventArgs.Empty);
        }
    }
}
