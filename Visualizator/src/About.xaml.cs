/*
 * Shows the entry assembly's version and a build timestamp rebuilt from its build and revision
 * numbers, and closes on OK.
 */
using System;
using System.Reflection;
using System.Windows;

namespace Visualizator
{
	public partial class About : Window
	{
		public About()
		{
			InitializeComponent();

			var versionInfo = Assembly.GetEntryAssembly().GetName().Version;
			// Build 100 with revision 1800 gives 11 April 2000 at 01:00, because revision counts
			// two-second units.
			var buildDateTime = new DateTime(2000, 1, 1).Add(
				new TimeSpan(TimeSpan.TicksPerDay * versionInfo.Build +           // days since 1 January 2000
				TimeSpan.TicksPerSecond * 2 * versionInfo.Revision));            // seconds since midnight, (multiply by 2 to get original)
			lblVersion.Text = "Version: " + versionInfo;
			lblBuildDate.Text = "Build date: " + buildDateTime.ToString();
		}

		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
