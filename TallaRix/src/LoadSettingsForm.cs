using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CubeFilter
{
    /// <summary>
    /// Settings of one load: which columns are the three axes and the colour (none is -1), the largest magnitude kept on
    /// each axis, and the first line, last line and stride to read. What set_* gives is shown; get_* returns what the
    /// user left.
    /// </summary>
    public class LoadSettingsForm : Form
    {
        private static readonly string[] AxisTitles = { "X axis", "Y axis", "Z axis", "Colour" };
        private static readonly string[] LineTitles = { "First line", "Last line", "Every n-th line" };
        private readonly ComboBox[] _axes = new ComboBox[4];
        private readonly TextBox[] _maximums = new TextBox[3];
        private readonly NumericUpDown[] _lines = new NumericUpDown[3];
        private readonly Label _lineCount = new Label { AutoSize = true };
        private double[] _maximumValues = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };

        public LoadSettingsForm()
        {
            Text = "Load settings";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            var table = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            table.Controls.Add(new Label { Text = "Column", AutoSize = true }, 1, 0);
            table.Controls.Add(new Label { Text = "Largest magnitude", AutoSize = true }, 2, 0);
            for (int i = 0; i < 4; i++)
            {
                table.Controls.Add(new Label { Text = AxisTitles[i], AutoSize = true }, 0, i + 1);
                _axes[i] = new ComboBox { Name = "axis" + i, DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
                table.Controls.Add(_axes[i], 1, i + 1);
                if (i < 3)
                {
                    _maximums[i] = new TextBox { Name = "maximum" + i, Width = 120 };
                    table.Controls.Add(_maximums[i], 2, i + 1);
                }
            }
            table.Controls.Add(_lineCount, 1, 5);
            for (int i = 0; i < 3; i++)
            {
                table.Controls.Add(new Label { Text = LineTitles[i], AutoSize = true }, 0, i + 6);
                _lines[i] = new NumericUpDown { Name = "line" + i, Minimum = 1, Maximum = int.MaxValue, Width = 150 };
                table.Controls.Add(_lines[i], 1, i + 6);
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            table.Controls.Add(ok, 1, 9);
            table.Controls.Add(cancel, 2, 9);
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(table);
            set_maximums(_maximumValues);
            set_lines(1, new[] { 1, 1, 1 });
        }

        /// <summary>
        /// The column names of the header; the first three columns are the axes and a fourth, if any, the colour.
        /// </summary>
        public void set_axises(string[] names)
        {
            foreach (var axis in _axes)
                axis.Items.Clear();
            _axes[3].Items.Add("(none)");
            foreach (var axis in _axes)
                axis.Items.AddRange(names.Cast<object>().ToArray());
            set_axises_sel(new[] { 0, Math.Min(1, names.Length - 1), Math.Min(2, names.Length - 1), names.Length > 3 ? 3 : -1 });
        }

        public void set_axises_sel(int[] selected)
        {
            for (int i = 0; i < 4; i++)
            {
                // The colour list starts with "(none)", so column n is its item n + 1 and -1 is "(none)".
                var index = i == 3 ? Math.Max(selected[i], -1) + 1 : selected[i];
                if (index < _axes[i].Items.Count)
                    _axes[i].SelectedIndex = index;
            }
        }

        public int[] get_axises_sel()
        {
            return _axes.Select((axis, i) => i == 3 ? axis.SelectedIndex - 1 : axis.SelectedIndex).ToArray();
        }

        public void set_maximums(double[] maximums)
        {
            _maximumValues = (double[])maximums.Clone();
            for (int i = 0; i < 3; i++)
                _maximums[i].Text = maximums[i].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A field that is not a number keeps the value set last.
        /// </summary>
        public double[] get_maximums()
        {
            return _maximums.Select((box, i) =>
            {
                double value;
                return double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : _maximumValues[i];
            }).ToArray();
        }

        /// <param name="lineCount">The lines of the file.</param>
        /// <param name="limits">The first line, the last line and the stride.</param>
        public void set_lines(int lineCount, int[] limits)
        {
            _lineCount.Text = string.Format("{0} lines", lineCount);
            for (int i = 0; i < 3; i++)
                _lines[i].Value = Math.Max(1, limits[i]);
        }

        public int[] get_lines()
        {
            return _lines.Select(line => (int)line.Value).ToArray();
        }
    }
}
