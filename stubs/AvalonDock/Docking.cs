// Stand-in for AvalonDock 1.x: a docking layout of tabbed panes in resizable columns, with hidden and floating contents and a saved layout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDock
{
    /// <summary>Holds the layout; saves and restores which contents are docked, hidden, floating or active.</summary>
    public class DockingManager : ContentControl
    {
        internal IEnumerable<DockableContent> Contents
        {
            get { return Panes.SelectMany(p => p.Items.OfType<DockableContent>()).Concat(DockableContent.Floating.Where(c => c.Manager == this)); }
        }

        internal IEnumerable<TabControl> Panes
        {
            get
            {
                var panel = Content as Panel;
                return panel == null ? Enumerable.Empty<TabControl>() : panel.Children.OfType<TabControl>();
            }
        }

        /// <summary>
        /// Writes only each named content's state and whether it is selected, in a format of its
        /// own. AvalonDock's saved layout also records the panes, their sizes and their
        /// arrangement, and neither format reads the other.
        /// </summary>
        public void SaveLayout(string file)
        {
            new XElement("Layout", Contents.Where(c => c.Name != "").Select(c => new XElement("Content",
                new XAttribute("Name", c.Name),
                new XAttribute("State", c.FloatingWindow != null ? "Floating" : c.Visibility == Visibility.Visible ? "Docked" : "Hidden"),
                new XAttribute("Active", c.IsSelected)))).Save(file);
        }

        /// <summary>
        /// Only hides, floats or activates contents that already exist, and restores no pane sizes
        /// or arrangement, unlike AvalonDock. An entry that is docked but not active changes
        /// nothing, so a content that is currently hidden or floating stays that way.
        /// </summary>
        public void RestoreLayout(string file)
        {
            var contents = Contents.ToList();
            foreach (var element in XElement.Load(file).Elements("Content"))
            {
                var content = contents.FirstOrDefault(c => c.Name == (string)element.Attribute("Name"));
                if (content == null) continue;
                var state = (string)element.Attribute("State");
                if (state == "Hidden")
                    content.Hide();
                else if (state == "Floating")
                    content.ShowAsFloatingWindow(true);
                else if ((bool)element.Attribute("Active"))
                    content.Activate();
            }
        }
    }

    /// <summary>Lays its children side by side (or one above the other): children with ResizeWidth get that width, the others share the rest; splitters in between.</summary>
    public class ResizingPanel : Grid
    {
        public static readonly DependencyProperty ResizeWidthProperty = DependencyProperty.RegisterAttached(
            "ResizeWidth", typeof(GridLength), typeof(ResizingPanel), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static GridLength GetResizeWidth(DependencyObject element)
        {
            return (GridLength)element.GetValue(ResizeWidthProperty);
        }

        public static void SetResizeWidth(DependencyObject element, GridLength value)
        {
            element.SetValue(ResizeWidthProperty, value);
        }

        public Orientation Orientation { get; set; }

        /// <summary>
        /// Builds the rows or columns once, at initialisation, so children added later and later
        /// changes to ResizeWidth or Orientation are not laid out again. ResizeWidth also sets row
        /// heights in a vertical panel. AvalonDock's ResizingPanel arranges on every layout pass
        /// and has a separate ResizeHeight.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            var children = Children.OfType<UIElement>().ToList();
            bool horizontal = Orientation == Orientation.Horizontal;
            for (int i = 0; i < children.Count; i++)
            {
                if (i > 0)
                {
                    var splitter = new GridSplitter { ResizeBehavior = GridResizeBehavior.PreviousAndNext, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                    AddTrack(horizontal, new GridLength(4));
                    SetColumnOrRow(splitter, horizontal, 2 * i - 1);
                    Children.Add(splitter);
                }
                AddTrack(horizontal, GetResizeWidth(children[i]));
                SetColumnOrRow(children[i], horizontal, 2 * i);
            }
        }

        private void AddTrack(bool horizontal, GridLength length)
        {
            if (horizontal)
                ColumnDefinitions.Add(new ColumnDefinition { Width = length });
            else
                RowDefinitions.Add(new RowDefinition { Height = length });
        }

        private static void SetColumnOrRow(UIElement element, bool horizontal, int index)
        {
            if (horizontal)
                SetColumn(element, index);
            else
                SetRow(element, index);
        }
    }

    /// <summary>A tabbed holder of contents.</summary>
    public class DockablePane : TabControl
    {
    }

    /// <summary>The tabbed holder of the documents.</summary>
    public class DocumentPane : TabControl
    {
    }

    /// <summary>A content: a tab of its pane that can be hidden (from its tab's menu), shown again, or float in its own window.</summary>
    public class DockableContent : TabItem
    {
        internal static readonly List<DockableContent> Floating = new List<DockableContent>();
        internal Window FloatingWindow;
        internal DockingManager Manager;
        private TabControl _pane;

        public event EventHandler IsActiveDocumentChanged;

        public Size FloatingWindowSize { get; set; }

        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public bool IsActiveContent
        {
            get { return IsSelected && IsKeyboardFocusWithin || FloatingWindow != null && FloatingWindow.IsActive; }
        }

        public bool IsActiveDocument
        {
            get { return IsSelected && Parent is DocumentPane; }
        }

        public DockableContent()
        {
            FloatingWindowSize = new Size(640, 480);
            var hide = new MenuItem { Header = "Hide" };
            hide.Click += (sender, e) => Hide();
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(hide);
            Loaded += (sender, e) => Attach();
        }

        /// <summary>Remembers the pane the layout put this content in, and its manager.</summary>
        private void Attach()
        {
            if (_pane == null) _pane = Parent as TabControl;
            if (Manager == null) Manager = FindManager(_pane);
        }

        private static DockingManager FindManager(FrameworkElement element)
        {
            while (element != null && !(element is DockingManager))
                element = element.Parent as FrameworkElement;
            return (DockingManager)element;
        }

        public void Activate()
        {
            if (FloatingWindow != null)
            {
                FloatingWindow.Activate();
                return;
            }
            Visibility = Visibility.Visible;
            IsSelected = true;
            Focus();
        }

        public void Show()
        {
            Activate();
        }

        internal void Hide()
        {
            if (FloatingWindow != null) Dock(_pane);
            Visibility = Visibility.Collapsed;
            IsSelected = false;
            var pane = Parent as TabControl;
            if (pane != null && pane.SelectedItem == null)
                pane.SelectedItem = pane.Items.OfType<DockableContent>().FirstOrDefault(c => c.Visibility == Visibility.Visible);
        }

        /// <summary>Puts the content back as a tab of the document pane.</summary>
        public void ShowAsDocument()
        {
            Attach();
            Dock(Manager == null ? null : Manager.Panes.OfType<DocumentPane>().FirstOrDefault() ?? _pane);
        }

        /// <summary>Moves the content into its own window of FloatingWindowSize, laid out before this returns.</summary>
        public void ShowAsFloatingWindow(bool dockable)
        {
            if (FloatingWindow != null) Dock(_pane);
            Attach();
            if (_pane != null) _pane.Items.Remove(this);
            var content = Content;
            Content = null;
            FloatingWindow = new Window
            {
                Title = Title,
                Content = content,
                Width = FloatingWindowSize.Width,
                Height = FloatingWindowSize.Height,
                Owner = Application.Current == null ? null : Application.Current.MainWindow
            };
            // Unlike AvalonDock, the window cannot be dragged onto a pane to dock. Closing it is
            // the only way back, so the close is cancelled and the docking is queued to run after
            // the event.
            FloatingWindow.Closing += (sender, e) =>
            {
                // Closing the window docks the content back (and hides it unless it is dockable).
                if (FloatingWindow == null) return;
                e.Cancel = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Dock(_pane);
                    if (!dockable) Hide();
                }));
            };
            Floating.Add(this);
            FloatingWindow.Show();
            FloatingWindow.UpdateLayout();
        }

        private void Dock(TabControl pane)
        {
            if (FloatingWindow != null)
            {
                var window = FloatingWindow;
                FloatingWindow = null;
                Floating.Remove(this);
                var content = window.Content;
                window.Content = null;
                window.Close();
                Content = content;
            }
            if (pane != null && Parent != pane)
            {
                var old = Parent as TabControl;
                if (old != null) old.Items.Remove(this);
                pane.Items.Add(this);
                _pane = pane;
            }
            Activate();
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            RaiseIsActiveDocumentChanged();
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            RaiseIsActiveDocumentChanged();
        }

        private void RaiseIsActiveDocumentChanged()
        {
            if (Parent is DocumentPane && IsActiveDocumentChanged != null)
                IsActiveDocumentChanged(this, EventArgs.Empty);
        }
    }
}
