/*
 * Exercises the TallaRix loader from outside. Feel rates a temporary file wrapped in a FileProbe.
 * LoadSettingsForm must hand back the axes, maximums and line numbers it was given, then the
 * values its controls were changed to. The filter type is found by name in the assembly holding
 * LoadSettingsForm and built with Activator.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Contracts;
using CubeFilter;
using Xunit;

namespace Visualizator.Tests
{
    public class TallaRixTests
    {
        private static double Feel(string content, bool guiAllowed = true)
        {
            var dir = Path.Combine(Path.GetTempPath(), "tallarix" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "data.txt");
            File.WriteAllText(path, content);
            // The true argument lets Activator use a non-public parameterless constructor.
            var filter = (IFilter)Activator.CreateInstance(typeof(LoadSettingsForm).Assembly.GetType("TallaRix.TallaRixFilter"), true);
            var probe = new FileProbe(path) { GuiAllowed = guiAllowed };
            try
            {
                return filter.Feel(probe);
            }
            finally
            {
                probe.CloseHandles();
            }
        }

        [Fact]
        public void FeelScoresHeaderAndNumberRowsOnlyWithTheGui()
        {
            const string data = "visc chest weight colour\n1 2 3 4\n5 6 7 8\n";
            // A space-separated header with number rows scores 0.9. The score is 0 with GuiAllowed
            // false, with a header alone, or with comma-separated rows.
            Assert.Equal(0.9, Feel(data));
            Assert.Equal(0, Feel(data, false));
            Assert.Equal(0, Feel("visc chest weight colour"));
            Assert.Equal(0, Feel("1,2,3\n4,5,6\n"));
        }

        [Fact]
        public void TheSettingsDialogReturnsWhatWasSetAndWhatTheUserChanged()
        {
            using (var form = new LoadSettingsForm())
            {
                form.set_axises(new[] { "visc", "chest", "weight", "colour", "extra" });
                // Before a selection is set, the first four of the five names are chosen.
                Assert.Equal(new[] { 0, 1, 2, 3 }, form.get_axises_sel());
                form.set_axises_sel(new[] { 4, 0, 1, -1 });
                form.set_maximums(new[] { 1.5, 2, 3 });
                form.set_lines(100, new[] { 2, 100, 1 });
                Assert.Equal(new[] { 4, 0, 1, -1 }, form.get_axises_sel());
                Assert.Equal(new[] { 1.5, 2, 3 }, form.get_maximums());
                Assert.Equal(new[] { 2, 100, 1 }, form.get_lines());

                ((ComboBox)form.Controls.Find("axis3", true).Single()).SelectedIndex = 3;
                form.Controls.Find("maximum1", true).Single().Text = "0.25";
                // Text that does not parse keeps the maximum set before, 3.
                form.Controls.Find("maximum2", true).Single().Text = "not a number";
                ((NumericUpDown)form.Controls.Find("line2", true).Single()).Value = 10;
                Assert.Equal(new[] { 4, 0, 1, 2 }, form.get_axises_sel());
                Assert.Equal(new[] { 1.5, 0.25, 3 }, form.get_maximums());
                Assert.Equal(new[] { 2, 100, 10 }, form.get_lines());
            }
        }
    }
}
