/*
 * A dialog for choosing an entry in listFilters that accepts itself when a countdown runs out,
 * unless the user touches it first. Window_Loaded starts a one-second timer. Each tick lowers
 * downcount, shows the seconds left on the OK button for the last 15, and closes the dialog with
 * DialogResult true at zero. A click, selection change, window move or mouse press calls
 * StopTimer, which ends the countdown and restores the plain OK label. OK or a double-click on the
 * list accepts, and Cancel rejects.
 */
using Contracts;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Visualizator
{
    /// <summary>
    /// Interaction logic for ChooseLoaderWindow.xaml
    /// </summary>
    public partial class ChooseLoaderWindow : Window
    {
        /// <summary>
        /// Drives the auto-accept. It is set up and started in Window_Loaded, not in the
        /// constructor.
        /// </summary>
        DispatcherTimer autogo = new DispatcherTimer();
        /// <summary>
        /// Seconds left before auto-accept. With 30 the label starts counting after 15 ticks and
        /// the dialog closes after 30; a caller can change the value before the window loads.
        /// </summary>
        public int downcount = 30;
        
        public ChooseLoaderWindow()
        {
            InitializeComponent();
            // Gives keyboard input to the list at once, so arrow keys work without a click.
            listFilters.Focus();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        	// button autogo (sort of)
        	this.autogo.Interval = new TimeSpan(0, 0, 1);
            this.autogo.Tick += new EventHandler(OnAutoGo);
            this.autogo.Start();  	
        }
        
        public void OnAutoGo(Object sender, EventArgs e)
        {
        	this.downcount--;
        	// For example, when the tick takes downcount from 16 to 15 the button reads the OK
        	// text followed by "(15)", and the number then drops by one each second.
        	if( this.downcount <= 15 ) {
				// in 15 seconds we start to show the countdown
				string av_timeout_s =  Utils.GetUIString("ChooseLoaderOk");
				this.buttonOk.Content = String.Format(av_timeout_s + " ({0})", this.downcount);
			}
			if( this.downcount == 0 ) {
				// countdown has ended, proceed with current settings
				this.autogo.Stop();
				// Setting DialogResult closes a window opened with ShowDialog, which then returns
				// true, as it does after pressing OK.
				this.DialogResult = true;
			}
        }
        
        /// <summary>
        /// Once the user has interacted, the dialog stays open until they choose. Calling this
        /// again after the timer has stopped only resets the label.
        /// </summary>
        private void StopTimer()
        {
        	this.autogo.Stop();
        	string av_ok =  Utils.GetUIString("ChooseLoaderOk");
			this.buttonOk.Content = av_ok;
            
        }
        
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void listFilters_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
        }


        private void listFilters_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            StopTimer();
        }

        private void listFilters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StopTimer();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            StopTimer();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stops the timer so no tick runs against the closed window.
            StopTimer();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            StopTimer();
        }
    }
}
