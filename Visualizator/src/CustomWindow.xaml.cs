/*
 * Shows caller-supplied HTML or a URL in a WebBrowser dialog and lets page script reach an
 * EngineProxyForCOM object. The caller can run script in the page and read form values through
 * eval. After each page finishes loading, browser_LoadCompleted measures it, grows the window
 * within fixed caps and then raises Ready, so values are best read from a Ready handler. The
 * script helpers log any failure and return null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Visualizator
{
    /// <summary>
    /// Interaction logic for CustomWindow.xaml
    /// </summary>
    public partial class CustomWindow : Window
    {
        #region Event handler dispatch
        /// <summary>
        /// Backing delegate for Ready. It is swapped with CompareExchange in the accessors and
        /// invoked in browser_LoadCompleted.
        /// </summary>
        private EventHandler _ready;
        #endregion

        public CustomWindow()
        {
            InitializeComponent();
            
            this.Title = "test";
            // Page script reaches this object as window.external.
            browser.ObjectForScripting = new EngineProxyForCOM();
        }

        /// <summary>
        /// Chains to the parameterless constructor, so the browser and its scripting object are
        /// ready before the content is navigated to.
        /// </summary>
        public CustomWindow(string html_code)
            : this()
        {
            SetHtml(html_code);
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public void SetHtml(String source)
        {
            // Prepends the mark-of-the-web comment so the IE-based browser runs the string in the
            // internet zone instead of the local machine zone, where scripts are blocked by
            // default.
            source = "<!-- saved from url=(0014)about:internet -->\n\r" + source;

            // Gives pages without script an empty script element, so the page has a script engine
            // for the eval calls in Eval and browser_LoadCompleted.
            if (source.IndexOf("<script") < 0) source += "<script></script>";
            
            browser.NavigateToString(source);
        }
        
        public void LoadHtml(String source)
        {
            // The string must be an absolute URI, since new Uri throws on anything else. No
            // mark-of-the-web or script element is added on this path.
            browser.Navigate(new Uri(source));
        }
        
        public object Eval(String code)
        {
            try
            {
                // Passing the code to the page's own eval returns the value of its last expression
                // as a .NET object, for example a number for "document.body.scrollWidth".
                return this.browser.InvokeScript("eval", new object[]{code});
            }
            catch(Exception ex)
            {
            	Logger.Info("#error in custom window Eval({0}: {1}", code, ex.Message);
            }
            return null;
        }
        
        public object GetInputValue(String element_id)
        {
            try
            {
                // The id is escaped before it is placed inside a single-quoted literal. If no
                // element has that id, the script throws and the method returns null.
                return this.browser.InvokeScript("eval", new object[]{"document.getElementById('" + EscapeForScript(element_id) + "').value"});
            }
            catch(Exception ex)
            {
            	Logger.Info("#error in custom window GetInputValue: " + ex.Message);
            }
            return null;
        }
        
        public object GetSelectValue(String element_id)
        {
            try
            {
                // Returns the visible text of the selected option, not its value attribute. With
                // nothing selected, selectedIndex is -1, the .text lookup throws and null is
                // returned.
                return this.browser.InvokeScript("eval", new object[]{"var e = document.getElementById('" + EscapeForScript(element_id) + "'); e.options[e.selectedIndex].text;"});
            }
            catch(Exception ex)
            {
            	Logger.Info("#error in custom window GetInputValue: " + ex.Message);
            }
            return null;
        }

        private static string EscapeForScript(String value)
        {
            // Backslashes are doubled first so the ones added for quotes and line breaks are not
            // doubled again; for example a'b becomes a\'b. Null becomes an empty string.
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// Lock-free add and remove: each loop retries until CompareExchange confirms no other
        /// thread changed _ready between the read and the write.
        /// </summary>
        public event EventHandler Ready
        {
          add
          {
            // Explicit implementation of thread-safe member accessor
            EventHandler originalValue = this._ready;
            EventHandler comparand;
            do
            {
              comparand = originalValue;
              EventHandler updatedValue = comparand + value;
              originalValue = System.Threading.Interlocked.CompareExchange(ref _ready, updatedValue, comparand);
            }
            while (originalValue != comparand);
          }
          remove
          {
            // Explicit implementation of thread-safe member accessor
            EventHandler originalValue = this._ready;
            EventHandler comparand;
            do
            {
              comparand = originalValue;
              // Removing a handler that was never added leaves the delegate unchanged, and
              // removing the last one leaves null.
              EventHandler updatedValue = comparand - value;
              originalValue = System.Threading.Interlocked.CompareExchange(ref _ready, updatedValue, comparand);
            }
            while (originalValue != comparand);
          }
        }
        private void browser_LoadCompleted(object sender, NavigationEventArgs e)
        {
			try {
 				// The casts expect eval to return a boxed int. Any other result throws into the
 				// catch, which skips resizing but still raises Ready.
 				int x_width = (int)this.Eval("document.body.scrollWidth");
				int x_height = (int)this.Eval("document.body.scrollHeight");
				
				if (x_width > this.Width) {
					// The window only grows, by 10% over the page size and up to 1024 wide. For
					// example, with Width 600 a scrollWidth of 800 gives 880, and one of 2000
					// gives 1024.
					x_width = (int) Math.Min(1024, x_width * 1.1);
					this.Width  = x_width;
				}
				if (x_height > this.Height) {
					// Same rule for height with a 500 cap: 400 gives 440, and 700 gives 500.
					x_height = (int) Math.Min(500, x_height * 1.1);
					this.Height = x_height;
				}
				Logger.Info("CustomWindow: browser_LoadCompleted got {0} and {1}", x_width, x_height);
			} catch{
			 	Logger.Info("CustomWindow: failed to fix window width");
			}
			
			// Raised after every completed navigation, whether or not the resize worked.
			if(this._ready!=null)
				this._ready.Invoke(sender, e);
		}
		
    }
    
   
}
