/*
 * Checks the program's build output and compiled resources by reflection, without running WPF. The
 * Plugins folder must export exactly the four control factories and a filter. App.xaml's
 * StartupUri must name a compiled page. Every localized string key must have English and Russian
 * text with matching placeholders. ProgramFolder maps the test's own output folder onto the
 * program's, so all of this reads what the same build configuration produced.
 */
using System;
using System.Collections;
using System.ComponentModel.Composition;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Contracts;
using Xunit;

namespace Visualizator.Tests
{
    public class OutputFolderTests
    {
        /// <summary>
        /// The program's output folder of the same configuration as this test's.
        /// </summary>
        public static string ProgramFolder
        {
            get
            {
                // CodeBase, not Location: the runner may run a shadow copy.
                var testFolder = new DirectoryInfo(Path.GetDirectoryName(new Uri(typeof(OutputFolderTests).Assembly.CodeBase).LocalPath));
                // Five levels up from the test's folder is the root: from
                // R/tests/Visualizator.Tests/bin/A/B this gives R, and the result is
                // R/Visualizator/bin/A/B.
                var root = testFolder.Parent.Parent.Parent.Parent.Parent.FullName;
                return Path.Combine(root, "Visualizator", "bin", testFolder.Parent.Name, testFolder.Name);
            }
        }

        [Fact]
        public void ThePluginsFolderHoldsTheControlFactoriesAndTheLoader()
        {
            // MEF itself reads every member's signature, which needs WPF: the test reads the export attributes it looks for.
            var plugin = Assembly.LoadFrom(Path.Combine(ProgramFolder, "Plugins", "Contracts.dll"));
            // Only exports naming IUIControlFactory as their contract type count; a bare Export
            // without a type has a null ContractType and is not found here.
            var factories = plugin.GetTypes()
                .Where(t => t.GetCustomAttributes<ExportAttribute>().Any(a => a.ContractType == typeof(IUIControlFactory)))
                .Select(t => t.Name).OrderBy(n => n);
            // The names are sorted first, so the list must match exactly whatever order GetTypes
            // returns them in.
            Assert.Equal(new[] { "ButtonControlFactory", "CheckBoxControlFactory", "ColorControlFactory", "SliderControlFactory" }, factories);
            var loader = Assembly.LoadFrom(Path.Combine(ProgramFolder, "Plugins", "TallaRix.dll"));
            // At least one type in the loader must export IFilter.
            Assert.Contains(loader.GetTypes(), t => t.GetCustomAttributes<ExportAttribute>().Any(a => a.ContractType == typeof(IFilter)));
        }

        [Fact]
        public void TheStartupUriNamesACompiledPage()
        {
            // Three levels up from R/Visualizator/bin/A/B is R/Visualizator, so this reads
            // R/Visualizator/src/App.xaml.
            var app = XDocument.Load(Path.Combine(ProgramFolder, "..", "..", "..", "src", "App.xaml"));
            // Compiled pages are keyed in lower case with a .baml extension, so a StartupUri of
            // Main.xaml is looked up as main.baml.
            var page = Path.ChangeExtension(app.Root.Attribute("StartupUri").Value, ".baml").ToLowerInvariant();
            // Motion only serves to reach the program's assembly, which holds the compiled pages.
            using (var pages = new ResourceReader(typeof(Motion).Assembly.GetManifestResourceStream("Visualizator.g.resources")))
                Assert.Contains(page, pages.Cast<DictionaryEntry>().Select(e => (string)e.Key));
        }

        [Fact]
        public void TheCompiledResourcesAnswerEveryKeyOfStrings()
        {
            var strings = typeof(Motion).Assembly.GetType("Visualizator.Resources.Strings");
            // Each key is a static non-public string property; filtering on the string type leaves
            // out the class's members of other types.
            var keys = strings.GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToList();
            // Adding or removing a key changes this count.
            Assert.Equal(148, keys.Count);
            // tryParents is false, so a key missing from the Russian set yields null instead of
            // falling back to English, and the check below fails.
            var russianSet = new ResourceManager("Visualizator.Resources.Strings", strings.Assembly).GetResourceSet(new CultureInfo("ru"), true, false);
            // Collects the {n} tokens in order, so "A {0} of {1}" gives ["{0}", "{1}"]; both
            // languages must give the same list, so one set of Format arguments fits either.
            Func<string, string[]> placeholders = text => Regex.Matches(text, @"\{\d+\}").Cast<Match>().Select(m => m.Value).ToArray();
            foreach (var key in keys)
            {
                var english = (string)key.GetValue(null);
                var russian = russianSet.GetString(key.Name);
                Assert.False(string.IsNullOrEmpty(english), key.Name);
                Assert.False(string.IsNullOrEmpty(russian), key.Name);
                Assert.Equal(placeholders(english), placeholders(russian));
            }
            var propertiesOf = (string)strings.GetProperty("PropertiesOf", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal("Properties of Axes", string.Format(propertiesOf, "Axes"));
        }
    }
}
