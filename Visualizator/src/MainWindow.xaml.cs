/*
 * Runs the main window of a 3D viewer. It binds the Storage singleton's cameras, lights, motions,
 * timers and model tree to the side panels, and mirrors Storage collection changes into the
 * viewport's visual tree through SceneUpdated. It also runs mouse transformation controllers for
 * the scene and the selected light, the motion playback timer, the palette overlay, a properties
 * panel built from model properties, and an IronRuby host that shares one script scope. Startup
 * has two stages: the constructor loads config, storage, plugins and key bindings, and
 * Window_Loaded starts a one-second timer that boots the scripts, starts the plugins and loads
 * command-line files. A browser page keeps a history of loaded files with thumbnail shots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using HelixToolkit;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Navigation;
using System.Xml.Serialization;
using Contracts;
using IronRuby;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Win32;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Visualizator.History;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Visualizator
{
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust"),
		System.Runtime.InteropServices.ComVisible(true)]
	public partial class MainWindow : Window
	{
		public static string ProgramExeDirectoryPre2 = System.Reflection.Assembly.GetExecutingAssembly().Location;
		public static string ProgramExeDirectoryPre = System.Reflection.Assembly.GetAssembly(typeof (MainWindow)).Location;
		/// <summary>
		/// Directory of the assembly that holds MainWindow; ExecScript and StartScriptingRuntime
		/// resolve script paths against it.
		/// </summary>
		public static string ProgramExeDirectory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof (MainWindow)).Location); // searching for Scripting here
		/// <summary>
		/// Static initializers run in textual order, so OperatingDirectory and the path fields
		/// below must stay after ProgramExeDirectory. Moved above it, they would be built from
		/// null.
		/// </summary>
		public static string OperatingDirectory = MainWindow.ProgramExeDirectory; // searching for Models and Engines here, where to save stuff etc
		public static string PluginPath = $@"{OperatingDirectory}\Plugins\";
		public static string MotionPath = $@"{OperatingDirectory}\Motions\";
		public static string ScriptPath = $@"{OperatingDirectory}\Scripting\";
		/// <summary>
		/// WebbyDir mixes separators; the history file, the shot images and the browser pages are
		/// all placed under it.
		/// </summary>
		public static string WebbyDir = OperatingDirectory + "/webby/";
		public static string WelcomeHtml = WebbyDir + "welcome.html";

		/// <summary>
		/// A do-nothing action. Invoking it synchronously at ContextIdle priority makes the caller
		/// wait until the dispatcher has handled all work queued at higher priority, which includes
		/// layout and rendering.
		/// </summary>
		private static readonly Action EmptyDelegate = delegate { };

		/// <summary>
		/// Process-wide singletons shared with scripts, plugins and other classes through these
		/// static fields.
		/// </summary>
		public static Storage TheStorage = Storage.Instance;
		public static HistoryManager TheHistoryManager = HistoryManager.Instance;
		public static Exporter TheExporter = new Exporter();
		public static Importer TheImporter = Importer.Instance;
        /// <summary>
        /// Set in the constructor so that static code can reach the single window instance.
        /// </summary>
        public static Visualizator.MainWindow TheEngine = null;

		/// <summary>
		/// The Ruby runtime and engine are created when the class's statics initialize. Search
		/// paths and the boot script are added later, in StartScriptingRuntime.
		/// </summary>
		public static ScriptRuntime ruby_runtime = Ruby.CreateRuntime();
		public static ScriptEngine ruby_engine = ruby_runtime.GetEngine("rb");

		public static RoutedCommand LoadSessionCmd = new RoutedCommand();
		public static RoutedCommand SaveSessionCmd = new RoutedCommand();
		public static RoutedCommand LoadStateCmd = new RoutedCommand();
		public static RoutedCommand SaveStateCmd = new RoutedCommand();
		/// <summary>
		/// Relative file name, so the layout file is read and written in the current working
		/// directory, not next to the executable; ConfigXml works the same way.
		/// </summary>
		private const string layoutXml = "layout_v5.xml";
		private const string SessionExt = ".session";
		private const string StateExt = ".state";
		/// <summary>
		/// Runs only while motion playback is on. It is never reset, so it holds the total playing
		/// time across Play/Stop cycles.
		/// </summary>
		private readonly System.Diagnostics.Stopwatch stopWatchMotion = new System.Diagnostics.Stopwatch();
        public const string ConfigXml = "config.xml";
        /// <summary>
        /// The timer interval is 1000 / 30 = 33 ms in integer math, while each tick adds 1/30 s to
        /// the motion time. Nominally, motion time therefore runs about 1% faster than wall time.
        /// </summary>
        public const int iMotionTicksPerSecond = 30;
        public static Config Config;
        public static string[] CommandLineArgs;
        /// <summary>
        /// Order matters here: InitializeComponent must come before any named control is touched,
        /// and LoadConfig must come before anything that reads the static Config (language menu,
        /// background, controllers, key bindings).
        /// </summary>
        public MainWindow()
        {
            // Assigned first so that anything reaching MainWindow.TheEngine during the rest of
            // initialization gets this window.
            MainWindow.TheEngine = this;
            Logger.Info("System init ##start");
            Logger.Info("Xaml init ##start");
            InitializeComponent();
            Logger.Info("Xaml init ##done");
            LoadConfig();
            setLanguageCheckBox(MainWindow.Config.Locale);
            mnAllowEventsSending.IsChecked = MainWindow.Config.AllowEventSending;

            tmCurrentMotionTime = 0;
            tmrMotion.Tick += OnMotionTimerEvent;
            tmrMotion.Interval = TimeSpan.FromMilliseconds(1000 / MainWindow.iMotionTicksPerSecond);

            tmrAutoShot.Tick += OnAutoShotEvent;
            // Used as a one-shot timer: OnDataLoaded starts it and OnAutoShotEvent stops it, so a
            // viewport shot is taken 15 seconds after a load.
            tmrAutoShot.Interval = TimeSpan.FromSeconds(15);

		    Window.Background = viewPortContainer.Background = new SolidColorBrush(Config.BackgroundColor);

			// Storage reports collection changes to SceneUpdated, status text to AppStateChanged
			// and finished loads to OnDataLoaded.
			TheStorage.Init(SceneUpdated, AppStateChanged, OnDataLoaded);
			// The plugin folder is created before the import so that it exists for DoImport and
			// later for MyResolveEventHandler.
			if (!Directory.Exists(PluginPath))
			{
				Directory.CreateDirectory(PluginPath);
			}

			Logger.Info("Loading plugins... ##start");
			TheImporter.DoImport();
			Logger.Info("Loading plugins... ##done");

			lbCameras.ItemsSource = TheStorage.Cameras;
			lbLights.ItemsSource = TheStorage.Lights;
			lbMotions.ItemsSource = TheStorage.Motions;
			lbTimers.ItemsSource = TheStorage.Timers;
			lbHints.ItemsSource = HintItem.HintItems;
			lbHistory.ItemsSource = TheHistoryManager.Items;
			TheHistoryManager.PropertyChanged += HistoryManagerPropertyChanged;
			HintItem.RefreshActionList(Config);


			// The scene controller transforms rootVisual from mouse input on eventSurface and is
			// subscribed at once. Zoom goes to Storage, and clicks that hit the scene go to
			// SceneHit.
			_rootTransformationController = new TransformationController(eventSurface, null, rootVisual, rootVisual, viewPort3D, TransformationController.Type.Scene, Config);
            _rootTransformationController.OnZoom += TheStorage.OnZoomModel;
            _rootTransformationController.OnSceneHit += SceneHit;
            Config.SetControllerMouseConfig(_rootTransformationController);
            _rootTransformationController.SubscribeEvents();
			_rootTransformationController.OnStartTransformation += TheStorage.OnStartSceneTransformation;
            _rootTransformationController.OnEndTransformation += TheStorage.OnEndSceneTransformation;

			// The light controller transforms the modifiedLight holder. It is not subscribed here:
			// lbLights_SelectionChanged subscribes and unsubscribes it as lights are selected.
			// MoveLight follows the drag and LightTransformed commits it.
			_lightTransformationController = new TransformationController(eventSurface, null, modifiedLight, rootVisual, viewPort3D, TransformationController.Type.Light, Config);
            _lightTransformationController.OnModelTransformed += MoveLight;
            _lightTransformationController.OnEndTransformation += LightTransformed;
            Config.SetControllerMouseConfig(_lightTransformationController);

            tvModelTree.ItemsSource = TheStorage.ModelTree.Children;
            TheStorage.OnModelTreeObjectChanged += OnModelTreeObjectChanged;
            ShowMotionPanelIfNeeded();

			var lightSphereModel = new MaterialGroup();
			lightSphereModel.Children.Add(new DiffuseMaterial(Brushes.DarkGreen));
			lightSphereModel.Children.Add(new EmissiveMaterial(Brushes.DarkGreen));
			// Small marker sphere for the selected light, radius 0.1. The sphere checkbox adds it
			// to rootVisual and removes it again.
			_lightSphere = new NonScalableSphere(new Point3D(), 0.1, lightSphereModel);

			bindKeys();
			TheStorage.OnSelectedCameraChange += OnSelectedCameraChanged;
			TheStorage.BeforeLoadData += BeforeDataLoaded;
			// Called after the camera and load handlers are subscribed, so any camera change
			// raised during the reset reaches OnSelectedCameraChanged.
			TheStorage.ResetAndInit();

			var currentDomain = AppDomain.CurrentDomain;
			// Registered after TheImporter.DoImport, so assemblies that fail to resolve during the
			// import don't reach this handler.
			currentDomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);

			Logger.Info("System init complete. Now will load plugins... ##done");
        }

		/// <summary>
		/// Parses a gesture string such as "Ctrl+S" and binds it to the callback. A string the
		/// converter cannot parse makes it throw, and nothing here catches it.
		/// </summary>
		public void AddHotKey(string hotkey, KeyBinding.OnEvent h)
		{
			var cvt = new KeyGestureConverter();
			KeyGesture kg = (KeyGesture) cvt.ConvertFromString(hotkey);
			var kb = new System.Windows.Input.KeyBinding(new AnyCommand(h), kg);
			InputBindings.Add(kb);
		}

		public event PropertyChangedEventHandler OnLoad;

		private double paletteMax;
		private double paletteMin;
		public double tmCurrentMotionTime;
		public ICameraWithMetaData _lastCamera;
		public readonly NonScalableSphere _lightSphere;
		private readonly TransformationController _lightTransformationController;
		public readonly TransformationController _rootTransformationController;
		/// <summary>
		/// Read in DockManager_Loaded and nowhere set here; while false, the startup layout keeps
		/// the welcome page active.
		/// </summary>
		private bool MakeStartupMainViewVisible;
		/// <summary>
		/// While true, every status message is also passed to the scripting page's got_output
		/// function.
		/// </summary>
		public bool executingGuiScript;
		/// <summary>
		/// Storage can replace the whole tree root, so the tree view is rebound to the new root's
		/// children.
		/// </summary>
		private void OnModelTreeObjectChanged(ModelGroup modeltree)
		{
			tvModelTree.ItemsSource = modeltree.Children;
		}

		/// <summary>
		/// The unqualified KeyBinding here is the program's own type. The WPF binding is written
		/// out in full. The initializer replaces the Control modifier passed to the constructor
		/// with keyBinding.Modifiers. With AcceleratedByShift, the same callback is also bound with
		/// Shift added, for example both Ctrl+Up and Ctrl+Shift+Up.
		/// </summary>
		public void AddHotKey(KeyBinding keyBinding)
		{
			var kb = new System.Windows.Input.KeyBinding(new AnyCommand(keyBinding.Callback), keyBinding.Key, ModifierKeys.Control)
				{Modifiers = keyBinding.Modifiers};
			InputBindings.Add(kb);
			if (!keyBinding.AcceleratedByShift)
				return; // no need in accelerated (shifted) keys
			var kb2 = new System.Windows.Input.KeyBinding(new AnyCommand(keyBinding.Callback), keyBinding.Key, ModifierKeys.Control)
				{Modifiers = keyBinding.Modifiers | ModifierKeys.Shift};
			InputBindings.Add(kb2);
		}

		/// <summary>
		/// Key.D0 to Key.D9 are consecutive enum values, so D0 + i walks the digit keys. i=1 gives
		/// Ctrl+1, which switches to camera 0; i=9 gives Ctrl+9 → camera 8; i=0 gives Ctrl+0 →
		/// camera 9.
		/// </summary>
		private void bindKeys()
		{
			for (int i = 0; i < 10; i++)
			{
				KeyGesture kg = new KeyGesture((Key.D0 + i), ModifierKeys.Control);
				var kb = new System.Windows.Input.KeyBinding(new SwitchCameraCommand(this, i == 0?9:i-1), kg);
				InputBindings.Add(kb);
			}
			foreach (KeyBinding k in MainWindow.Config.Keyboard)
				AddHotKey(k);
		}

		/// <summary>
		/// Mirrors the active history index into the list. lbHistory_SelectionChanged then writes
		/// the same index back, so the round trip settles at once.
		/// </summary>
		void HistoryManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			lbHistory.SelectedIndex = TheHistoryManager.ActiveIndex;
		}

		private void slMotionSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			tmCurrentMotionTime = e.NewValue;
			UpdateMotionTimes();
			TheStorage.Motions.Apply(tmCurrentMotionTime);
		}
		/// <summary>
		/// Restores the motions first, then reloads every motion from the Motions folder and shows
		/// or hides the playback panel to match.
		/// </summary>
		private void btnMotionAdd_Click(object sender, RoutedEventArgs e)
		{
			TheStorage.Motions.Restore();
			TheStorage.Motions.MotionsFromDir(MainWindow.MotionPath);
			ShowMotionPanelIfNeeded();
		}
		private void btnMotionDir_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(MainWindow.MotionPath);
		}
		private void btnMotionReset_Click(object sender, RoutedEventArgs e)
		{
			TheStorage.Motions.Restore();
		}
		/// <summary>
		/// Holds the stopwatch reading taken at the latest playback tick.
		/// </summary>
		long last_elapsed = 0;
		/// <summary>
		/// Each tick adds one frame of 1/30 s, moves the seek slider, updates the time label and
		/// applies the motions at the new time.
		/// </summary>
		public void OnMotionTimerEvent(object sender, EventArgs e)
		{
			last_elapsed = stopWatchMotion.ElapsedMilliseconds;

			tmCurrentMotionTime += 1.0 / iMotionTicksPerSecond;

			// Playback continues 5 seconds past total_time before wrapping to 0 and restoring the
			// motions. With total_time = 10, the wrap happens on the first tick past 15 s, about
			// the 451st tick from 0.
			if (tmCurrentMotionTime > TheStorage.Motions.total_time + 5)
			{
				tmCurrentMotionTime = 0;
				TheStorage.Motions.Restore();
			}

			slMotionSeek.Value = tmCurrentMotionTime;
			UpdateMotionTimes();
			TheStorage.Motions.Apply(tmCurrentMotionTime);
		}
		/// <summary>
		/// The IsEnabled toggle decides the new state; Start and Stop then match it, and the
		/// stopwatch and button caption follow.
		/// </summary>
		private void btMotionPlay_Click(object sender, RoutedEventArgs e)
		{
			tmrMotion.IsEnabled = !tmrMotion.IsEnabled;
			if (tmrMotion.IsEnabled)
			{
				tmrMotion.Start();
				stopWatchMotion.Start();
				btMotionPlay.Content = "Stop";
			}
			else
			{
				tmrMotion.Stop();
				stopWatchMotion.Stop();
				btMotionPlay.Content = "Play";
			}
		}
		private void ShowMotionPanelIfNeeded()
		{
			// Hidden, not Collapsed, so the panel keeps its layout space when there is nothing to
			// play.
			stpMotion.Visibility = TheStorage.Motions.HasSomeToPlay() ? Visibility.Visible : Visibility.Hidden;
		}
		/// <summary>
		/// Name of the model whose palette is shown; empty when no palette is shown. Model names
		/// are used instead of references, so a removed model is simply not found again.
		/// </summary>
		string paletteAssociatedModelName = "";
		/// <summary>
		/// Before showing a new palette, the marker on the previous palette model is cleared with
		/// value 0. Failures there are swallowed, for example when that model is gone. The brush is
		/// cloned, so the changes below never touch the model's material.
		/// </summary>
		private void AdjustPaletteDisplay(IModel3DWithMetaData model)
		{
			if (paletteAssociatedModelName.Length > 0)
			{
				try
				{
					var previousModel = Storage.Instance.GetModelByName(paletteAssociatedModelName) as Model3DWithMetaData;
					previousModel.ShowTemporaryTextureValue(0, false);
					previousModel.Refresh(false);
				}
				catch
				{
				}
			}
			var modelWithMetaData = model as Model3DWithMetaData;
			if (modelWithMetaData.TexturingMode)	
			{
				paletteAssociatedModelName = modelWithMetaData.Name;
				paletteCanvas.Visibility = Visibility.Visible;
				LinearGradientBrush frontBrush = (LinearGradientBrush) modelWithMetaData._texMaterial.Brush.Clone();
				// The gradient's horizontal start and end X are taken as the value range shown
				// beside the palette.
				paletteMin = frontBrush.StartPoint.X;
				paletteMax = frontBrush.EndPoint.X;
				// Turns the gradient vertical, from the bottom (y=1) to the top (y=0): paletteMin
				// is at the bottom and paletteMax at the top, matching the labels.
				frontBrush.StartPoint = new Point(0, 1);
				frontBrush.EndPoint = new Point(0, 0);
				frontBrush.MappingMode = BrushMappingMode.RelativeToBoundingBox;
				paletteRectangle.Fill = frontBrush;
				paletteLabelMin.Content = paletteMin.ToString();
				paletteLabelMax.Content = paletteMax.ToString();
				paletteLabelMed.Content = ((paletteMax + paletteMin)/2).ToString();
				// The new brush holds no marker stop yet, so any earlier marker reference is
				// dropped.
				mousePaletteSel = null;
			}
			else
			{
				paletteAssociatedModelName = "";
				paletteCanvas.Visibility = Visibility.Hidden;
			}
		}
		private void paletteRectangle_MouseMove(object sender, MouseEventArgs e)
		{
			double y = e.GetPosition(paletteRectangle).Y;
			// Maps the pointer's y to a value, with top = paletteMax and bottom = paletteMin. With
			// min 0, max 100 and height 200, y=50 gives (0-100)*0.25+100 = 75.
			double value = (paletteMin - paletteMax)*(y/ paletteRectangle.Height) + paletteMax;
			paletteRectangle.ToolTip = $"{value}";
		}
		private GradientStop mousePaletteSel;
		private void paletteRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Marked handled so that the click goes no further up the element tree.
			e.Handled = true;
			try
			{
				var paletteModel = Storage.Instance.GetModelByName(paletteAssociatedModelName) as Model3DWithMetaData;
				var y = e.GetPosition(paletteRectangle).Y;
				var value = (paletteMin - paletteMax)*(y/paletteRectangle.Height) + paletteMax;
				Logger.Info("Palette click. Value = {0}", value);
				var frontBrush = (LinearGradientBrush) paletteRectangle.Fill;
				if (mousePaletteSel != null)
					frontBrush.GradientStops.Remove(mousePaletteSel);
				// Gradient offset of the clicked point. The palette runs from bottom to top, so it
				// is 1 - y/height; y=50 of 200 gives 0.75. This fraction, not the logged value, is
				// what the model and the marker stop get.
				var fraction = 1 - y/paletteRectangle.Height;
				
				paletteModel.ShowTemporaryTextureValue(fraction, false);

				// A transparent stop at the clicked offset marks the chosen value in the palette.
				// The previous marker was removed above, so only one is kept.
				mousePaletteSel = new GradientStop(Colors.Transparent, 1 - y/paletteRectangle.Height);
				frontBrush.GradientStops.Add(mousePaletteSel);

				paletteModel.ShowTemporaryTextureValue(fraction, true);
				paletteModel.Refresh(true);
			}
			catch
			{
				// Also reached when no palette model is set, because the name lookup or the cast
				// then fails.
				Logger.Info("Cannot click palette. Seems model not found.");
			}
		}

		/// <summary>
		/// Write-only: sets the window and viewport container backgrounds from a color string,
		/// through Utils.GetColorFromStr.
		/// </summary>
		public string BackColorStr
		{
			set
			{
				Window.Background = viewPortContainer.Background = Utils.GetColorFromStr(value);
			}
		}
		/// <summary>
		/// Pages are loaded from WebbyDir. ObjectForScripting is set first, so the page's script
		/// can call into an EngineProxyForCOM. When the file is missing or navigation throws, a
		/// short inline message is shown and the 3D view is brought forward.
		/// </summary>
		void openBrowserPage(WebBrowser browser, string htmlfile)
		{
			var fileUrl = WebbyDir + htmlfile;

			try
			{
			    browser.ObjectForScripting = new EngineProxyForCOM();
				if (System.IO.File.Exists(fileUrl))
				{
					browser.Navigate(new Uri(fileUrl));
				}
				else
				{
					browser.NavigateToString(string.Format("<HTML><i>Page not found :-|</i>{0}", fileUrl));
					MakeMainViewVisible();
				}
			}
			catch
			{
				browser.NavigateToString(string.Format("<HTML><H2><B>Cannot open page :-|</B><P></P></H2>{0}", fileUrl));
				MakeMainViewVisible();
			}
		}
		private void setLanguageCheckBox(System.Globalization.CultureInfo locale)
		{
			// Only English and Russian have their own menu items; every other language checks the
			// Default item.
			string language = locale.TwoLetterISOLanguageName;
			switch (language)
			{
				case "en":
					mnLanguageEnglish.IsChecked = true;
					break;

				case "ru":
					mnLanguageRussian.IsChecked = true;
					break;
				default:
					mnLanguageDefault.IsChecked = true;
					break;
			}
		}
		/// <summary>
		/// Commits a finished light drag. The holder's transform is applied to the light itself, a
		/// history item records old and new values, and the transform is reset to Identity so the
		/// next drag starts clean. An Identity transform means no drag happened, so no history item
		/// is added.
		/// </summary>
		public void LightTransformed(Visual3D model)
		{
			var activeLight = modifiedLight.Content as Light;
			if (activeLight == null || modifiedLight.Transform == Transform3D.Identity)
				return;

			if (activeLight is PointLight)
			{
				var pointLight = activeLight as PointLight;
				var newPosition = modifiedLight.Transform.Transform(pointLight.Position);
				HistoryManager.Instance.Add(new LightPositionChangedHistoryItem(((LightWithMetaData) (lbLights.SelectedItem)).Name, pointLight.Position, newPosition));
				_lightSphere.Center = pointLight.Position = newPosition;
				modifiedLight.Transform = Transform3D.Identity;
			}
			else if (activeLight is DirectionalLight)
			{
				var directionalLight = activeLight as DirectionalLight;
				// The sphere for a directional light sits at -direction. That point is transformed
				// and negated back: direction (0,0,-1) gives point (0,0,1), a 90° turn about Y
				// moves it to (1,0,0), and the new direction is (-1,0,0).
				var newDirection = -modifiedLight.Transform.Transform(new Point3D(-directionalLight.Direction.X, -directionalLight.Direction.Y, -directionalLight.Direction.Z)).ToVector3D();
				HistoryManager.Instance.Add(new LightDirectionChangedHistoryItem(((LightWithMetaData) (lbLights.SelectedItem)).Name, directionalLight.Direction, newDirection));
				_lightSphere.Center = new Point3D(-newDirection.X, -newDirection.Y, -newDirection.Z);
				directionalLight.Direction = newDirection;
				modifiedLight.Transform = Transform3D.Identity;
			}
		}
		/// <summary>
		/// During a drag the light itself is left unchanged; only the marker sphere follows, placed
		/// by the current drag transform. LightTransformed applies the change to the light when the
		/// drag ends.
		/// </summary>
		private void MoveLight(Visual3D model)
		{
			var selected = lbLights.SelectedItem as LightWithMetaData;
			if (selected == null)
			{
				return;
			}
			if (selected.Light is PointLight)
			{
				_lightSphere.Center = model.Transform.Transform((selected.Light as PointLight).Position);
			}
			if (selected.Light is DirectionalLight)
			{
				var direction = (selected.Light as DirectionalLight).Direction;
				_lightSphere.Center = model.Transform.Transform(
					new Point3D
						{
							X = -direction.X,
							Y = -direction.Y,
							Z = -direction.Z
						});
			}
		}
		/// <summary>
		/// When config.xml is unreadable, the defaults are used and a status message is shown. When
		/// it is missing, the defaults are also written out, so the next start finds a file.
		/// </summary>
		private void LoadConfig()
		{
			if (File.Exists(ConfigXml))
			{
				try
				{
					using (TextReader reader = new StreamReader(ConfigXml))
					{
						XmlSerializer serializer = new XmlSerializer(typeof (Config));
						MainWindow.Config = (Config) serializer.Deserialize(reader);
					}
				}
				catch (Exception e)
				{
					MainWindow.Config = Config.DefaultConfig;
					AppStateChanged(this, "При загрузке конфигурации произошла ошибка: " + e.Message);
				}
			}
			else
			{
				AppStateChanged(this, "Конфигурационный файл не найден. Загружена конфигурация по умолчанию.");
				Config = Config.DefaultConfig;
				Config.SaveToFile(ConfigXml);
			}
			// Whatever the branch, the welcome page and the hints follow a language change.
			Config.onLanguageChanged += new Config.LanguageChanged(onLanguageChanged);
		}
	    /// <summary>
	    /// Refreshes the hint list for the new language and asks the welcome page to relocalize
	    /// itself. Script errors are ignored, for example when the page is not loaded yet.
	    /// </summary>
	    private void onLanguageChanged(System.Globalization.CultureInfo cultureinfo)
		{
			HintItem.RefreshActionList(Config);
			try
			{
				welcomeBrowser.InvokeScript("autoloca");
			}
			catch { }
		}
		/// <summary>
		/// Deletion is done by setting the selected node's Parent to null. A selection that is not
		/// a tree node does nothing.
		/// </summary>
		private void BtnDelClick(object sender, RoutedEventArgs e)
		{
			if (tvModelTree.SelectedItem is IModelTreeNode)
				(tvModelTree.SelectedItem as IModelTreeNode).Parent = null;
		}

		/// <summary>
		/// Status messages can come from any thread, so they are re-sent synchronously to the UI
		/// thread. An empty message shows "Ready". The text before a "##title" marker becomes the
		/// info panel text and the window title: "Scan 1##title" gives "SharpEye Scan 1". "##title"
		/// alone hides the panel. The status bar shows the whole message, marker included.
		/// </summary>
		private void AppStateChanged(object sender, string message)
		{
			if (Dispatcher.Thread != Thread.CurrentThread)
			{
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => AppStateChanged(sender, message)));
				return;
			}

			lbAppState.Content = message.Length > 0 ? message : "Ready";
			lbAppState.Refresh();
			var titleEnd = message.IndexOf("##title");
			if (titleEnd >= 0)
			{
				string titleText = message.Substring(0, titleEnd);
				stackPanelInfo.Visibility = titleText.Length > 0 ? Visibility.Visible : Visibility.Hidden;
				labelInfo.Content = titleText;
				this.Title = "SharpEye " + titleText;
			}
			if (executingGuiScript)
				scriptingBrowser.InvokeScript("got_output", new object[] {message});
		}

		/// <summary>
		/// Keeps the viewport in step with Storage. Reset clears all model visuals except the two
		/// light holders, or all lights. Remove takes out the matching visuals. Add shows new
		/// visible models and lights, and a new motion updates the seek range. Replace and Move
		/// only run the two calls at the top.
		/// </summary>
		private void SceneUpdated(object o, NotifyCollectionChangedEventArgs e)
		{
			ShowMotionPanelIfNeeded();
			MakeMainViewVisible();

			if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				ListType listType = TheStorage.GetListType(o);
				switch (listType)
				{
					case ListType.Models:
						// The list is copied before removal, because rootVisual.Children cannot
						// change while the query enumerates it.
						var viewports3D = new List<Visual3D>(rootVisual.Children.OfType<ModelVisual3D>().Except(new List<Visual3D>{lights, modifiedLight}));
						foreach (Visual3D visual3D in viewports3D)
						{
							rootVisual.Children.Remove(visual3D);
						}
						break;
					case ListType.Lights:
						lightsModel.Children.Clear();
						modifiedLight.Content = null;
						break;
				}
			}

			if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (var oldItem in e.OldItems)
				{
					if (oldItem is Model3DWithMetaData)
						rootVisual.Children.Remove(((Model3DWithMetaData) oldItem).Model);
					if (oldItem is LightWithMetaData)
					{
						var light = ((LightWithMetaData)oldItem).Light;
						lightsModel.Children.Remove(light);
						if (modifiedLight.Content == light)
							modifiedLight.Content = null;
					}
				}
			}

			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (var newItem in e.NewItems)
				{
					if (newItem is Model3DWithMetaData && ((Model3DWithMetaData) newItem).Visible)
					{
						rootVisual.Children.Add(((Model3DWithMetaData) newItem).Model);
					}
					if (newItem is LightWithMetaData)
					{
						var lightWithMetaData = (LightWithMetaData) newItem;
						// A light equal to the one selected in the list goes into the draggable
						// modifiedLight holder. Any other light joins lightsModel, but only when
						// it is visible.
						if ((lbLights.SelectedIndex == -1) || (lightWithMetaData.Light != TheStorage.Lights[lbLights.SelectedIndex].Light))
						{
							if (lightWithMetaData.Visible)
							{
								lightsModel.Children.Add(lightWithMetaData.Light);
							}
						}
						else
						{
							modifiedLight.Content = lightWithMetaData.Light;
						}
					}
					if (newItem is Motion)
					{
						slMotionSeek.Maximum = TheStorage.Motions.total_time;
						UpdateMotionTimes();
					}
				}
			}

		}

		private void UpdateMotionTimes()
		{
			// Shows current and total time with two decimals, such as "3.27/10.00".
			lbMotionTime.Content = string.Format("{0:F2}/{1:F2}", tmCurrentMotionTime, TheStorage.Motions.total_time);
		}

		/// <summary>
		/// With no selection, the first camera is selected, which raises this handler again with
		/// index 0. A real selection is passed to Storage.SelectedCamera, whose
		/// OnSelectedCameraChange event this window handles.
		/// </summary>
		private void LbCamerasSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (lbCameras.Items.Count == 0)
			{
				return;
			}
			if (lbCameras.SelectedIndex == -1)
			{
				lbCameras.SelectedIndex = 0;
			}
			else
			{
				TheStorage.SelectedCamera = (ICameraWithMetaData) e.AddedItems[0];
			}
		}

		/// <summary>
		/// Each camera keeps its own scene transform: the outgoing camera stores rootVisual's
		/// current transform and the incoming one puts its own back. Calling it with the same
		/// camera twice, as btnCameraEdit_Click does, stores the live transform and then reapplies
		/// the camera's edited settings.
		/// </summary>
		private void OnSelectedCameraChanged(ICameraWithMetaData oldCamera, ICameraWithMetaData newCamera)
		{
			_lastCamera = oldCamera ?? newCamera;
			if (oldCamera != null)
			{
				oldCamera.Transform = rootVisual.Transform;
			}
			rootVisual.Transform = newCamera.Transform;
			_rootTransformationController.CameraWithMetaData = _lightTransformationController.CameraWithMetaData = newCamera;
			viewPort3D.Camera = newCamera.Camera;
			// The list follows without raising LbCamerasSelectionChanged, which would switch again
			// from the old camera and store the new camera's transform into it.
			lbCameras.SelectionChanged -= LbCamerasSelectionChanged;
			lbCameras.SelectedItem = newCamera;
			lbCameras.SelectionChanged += LbCamerasSelectionChanged;
		}

		public Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
		{
			var parts = args.Name.IndexOf(",") == -1 ? args.Name : args.Name.Substring(0,args.Name.IndexOf(","));
			string assemblyFile = MainWindow.PluginPath + parts + ".dll";
			if (File.Exists(assemblyFile))
				return Assembly.LoadFrom(assemblyFile);
			assemblyFile = MainWindow.ProgramExeDirectory + "\\" + parts + ".dll";
			if (File.Exists(assemblyFile))
				return Assembly.LoadFrom(assemblyFile);
			assemblyFile = MainWindow.OperatingDirectory + "\\" + parts + ".dll";
			if (File.Exists(assemblyFile))
				return Assembly.LoadFrom(assemblyFile);
			return null;
		}

		/// <summary>
		/// A new point light is placed at the camera position, mapped back through the inverse of
		/// the scene transform, then truncated to two decimals and negated: X = 3.14159 gives 3.14
		/// and then -3.14. The viewport camera must be a ProjectionCamera for the cast to succeed.
		/// </summary>
		private void BtnLightAddClick(object sender, RoutedEventArgs e)
		{
			var cameraRotateVector = rootVisual.Transform.Clone().Value;
			cameraRotateVector.Invert();
			var position = cameraRotateVector.Transform(((ProjectionCamera) viewPort3D.Camera).Position);
			position.X = -(int)(position.X * 100) / 100.0;
			position.Y = -(int)(position.Y * 100) / 100.0;
			position.Z = -(int)(position.Z * 100) / 100.0;
			// Picks the first free "Light n" title: with "Light 0" and "Light 1" in use, the new
			// light is "Light 2".
			int n = 0;
			while (TheStorage.Lights.Any(l => l.Title == "Light "+n))
				n++;
		    var light = new LightWithMetaData(new PointLight(Colors.White, position), DateTime.Now.Ticks.ToString())
		        {
		            Title = "Light " + n
		        };
		    var dialog = new LightDialogBox(light) {Owner = this};
			dialog.ShowDialog();
			if (dialog.DialogResult ?? false)
			{
				TheStorage.AddLight(dialog.LightWithMetaData, -1);
			}
		}

		/// <summary>
		/// An edit is stored as remove plus add at the same index. The selection is set again
		/// afterwards because removing the light clears it.
		/// </summary>
		private void BtnLightEditClick(object sender, RoutedEventArgs e)
		{
			int current_index = lbLights.SelectedIndex;
			if (current_index == -1)
				return;
			var light = TheStorage.Lights[current_index];
			var dialog = new LightDialogBox(light) { Owner = this };
			dialog.ShowDialog();
			if (!(dialog.DialogResult ?? false))
			{
				return;
			}
			TheStorage.RemoveLight(light);
			TheStorage.AddLight(dialog.LightWithMetaData, current_index);
			lbLights.SelectedIndex = current_index;
		}

		private void BtnLightDelClick(object sender, RoutedEventArgs e)
		{
			TheStorage.RemoveLight((ILightWithMetaData)lbLights.SelectedItem);
		}

		private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
		{
			// The menu's Click runs before the command's Executed handler, so a menu open is
			// reported as "open_cmd_menu_mouse_click". OpenCmdExecuted clears the suffix, so a
			// keyboard open reports just "open_cmd".
			open_cmd_source_hint = "_menu_mouse_click";
		}

		private string open_cmd_source_hint = "";

		private void OpenCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			LoadDataDialog("open_cmd"+open_cmd_source_hint);
			open_cmd_source_hint = "";
		}

		/// <summary>
		/// Can be called from any thread. Off the UI thread, the load is run synchronously on the
		/// dispatcher and its result is brought back through the captured local.
		/// </summary>
		public bool LoadData(string filename, bool GuiAllowed = false, string source_type = "script")
		{
			if (Dispatcher.Thread != Thread.CurrentThread)
			{
				bool loaded = false;
				this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => { loaded = TheStorage.LoadData(filename, GuiAllowed, source_type); }));
				return loaded;
			}
			return TheStorage.LoadData(filename, GuiAllowed, source_type);
		}

		/// <summary>
		/// Cancelling the dialog loads nothing. A chosen file is loaded with GUI interaction
		/// allowed.
		/// </summary>
		public void LoadDataDialog(string source_type)
		{
			var dlg = new OpenFileDialog {DefaultExt = ".*"};
			var result = dlg.ShowDialog();
			if (!(result ?? false))
			{
				return;
			}
			TheStorage.LoadData(dlg.FileName, true, source_type);
		}

		void BeforeDataLoaded(object sender, string message)
		{
		}

		string lastLoadDataFilePath;

		/// <summary>
		/// Runs after each successful load. It applies any requested auto-selection, rebuilds the
		/// properties panel, brings the 3D view forward, adds a history entry to history.js and the
		/// welcome page, and schedules a thumbnail shot.
		/// </summary>
		private void OnDataLoaded(string filepath, bool successful)
		{
			if (!successful) return;

			// user asked to auto-select a model
			if (TheStorage.desiredAutoSelectModelName != "")
			{
				SelectModelInTreeByName(TheStorage.desiredAutoSelectModelName);
			}

			// Selecting the same item again raises no tree event, so the handler is called
			// directly to rebuild the properties panel for the new data.
			if (tvModelTree.SelectedItem != null)
				tvModelTree_SelectedItemChanged(tvModelTree, new RoutedPropertyChangedEventArgs<object>(tvModelTree.SelectedItem, tvModelTree.SelectedItem));

			MakeMainViewVisible();

			var fullFilePath = System.IO.Path.GetFullPath(filepath);
			var applicationFolder = new Uri(fullFilePath);
			var rootFolder = new Uri(Environment.CurrentDirectory + "\\");
			var relativeFolder = rootFolder.MakeRelativeUri(applicationFolder);

			// Prepares the paths for a single-quoted JavaScript literal. Backslashes are doubled,
			// and quotes become HTML entities so they cannot end the string.
			string escapedFullPath = fullFilePath.Replace(@"\", @"\\")
				.Replace(@"'", "&lsquo;")
				.Replace("\"", "&quot;");
			// The relative path is taken from the current directory. With the current directory
			// C:\app and the file C:\app\data\a.obj it is "data/a.obj"; each slash then becomes
			// two backslashes, which read as one in the script literal.
			string escapedRelativePath = Uri.UnescapeDataString(relativeFolder.ToString())
				.Replace(@"/", @"\\")
				.Replace(@"'", "&lsquo;")
				.Replace("\"", "&quot;");

			// id is unique to each load, because the time is part of the hash. pathid depends only
			// on the relative path, so every load of the same file shares one thumbnail name.
			string id = Storage.GetMd5Hash(fullFilePath + DateTime.Now.ToString());
			string pathid = Storage.GetMd5Hash(escapedRelativePath);
			string time = DateTime.Now.ToString("HH:mm:ss dd-MM-yyyy");
			string add = string.Format("{{ 'path':'{0}', 'time':'{1}', 'id':'{2}', 'pathid':'{3}', 'relative_path':'{4}' }}", escapedFullPath, time, id, pathid, escapedRelativePath);

			try
			{
				// Each load appends one his.push(...) line to history.js. Failures are ignored,
				// and the in-page update below still runs.
				var writer = new StreamWriter(WebbyDir + "history.js", true);
				writer.WriteLine("his.push(" + add + ");");
				writer.Close();
			}
			catch (Exception)
			{
			}

			try
			{
				// A placeholder image is copied in when no shot exists for this file. The
				// auto-shot timer overwrites it with a real capture 15 seconds later.
				autoshotfilename = WebbyDir + "shots/shot-" + pathid + ".jpg";
				if (!System.IO.File.Exists(autoshotfilename))
					System.IO.File.Copy(WebbyDir + "spacer.jpg", autoshotfilename);
				welcomeBrowser.InvokeScript("addhisitem", new object[] {add});
				tmrAutoShot.Start();
			}
			catch (Exception)
			{
			}

			lastLoadDataFilePath = filepath;
		}

		string autoshotfilename = "";
		/// <summary>
		/// Stops the timer first, so each start gives one shot, written to the file name set by the
		/// latest load. Capture errors are swallowed.
		/// </summary>
		public void OnAutoShotEvent(object sender, EventArgs e)
		{
			tmrAutoShot.Stop();
			try
			{
				Exporter.SaveToFile(this.viewPortContainer, autoshotfilename);
			}
			catch (Exception)
			{
			}
		}

		public void SaveScreenShotToFile(string path)
		{
			Exporter.SaveToFile(this.viewPortContainer, path);
		}

		public void MakeMainViewVisible()
		{
			// Brings the 3D viewport pane to the front of the dock layout.
			viewportPane.Activate();
		}


		private void OpenCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// The image exports capture the viewport container, while the 3D exports take the
		/// Viewport3D itself.
		/// </summary>
		private void ClipboardCmdExecuted(object sender, RoutedEventArgs e)
		{
			Exporter.CopyToClipboard(viewPortContainer);
		}

		private void SaveFileCmdExecuted(object sender, RoutedEventArgs e)
		{
			Exporter.SaveToFileDialog(viewPortContainer);
		}

		private void PublishImageToInetCmdExecuted(object sender, RoutedEventArgs e)
		{
			Exporter.SaveToInet(viewPortContainer);
		}
		private void Save3DCmdExecuted(object sender, RoutedEventArgs e)
		{
			Exporter.SaveTo3DFile(viewPort3D);
		}
		private void Save3DInetCmdExecuted(object sender, RoutedEventArgs e)
		{
			Exporter.SaveTo3DInet(viewPort3D, viewPortContainer);
		}

		/// <summary>
		/// Only the selected light lives in the modifiedLight holder, which the light controller
		/// transforms; all the others are in lightsModel. The old selection is committed and moved
		/// back first, then the new light is bound to the controls and moved into the holder.
		/// Finally the sphere is placed and the controller is subscribed.
		/// </summary>
		private void lbLights_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			activateLightControls();
			var activeLight = modifiedLight.Content as Light;
			if (activeLight != null)
			{
				// The pending drag is committed before the holder is emptied, because
				// LightTransformed reads the holder's transform.
				LightTransformed(null);
				lightsModel.Children.Add(activeLight);
				modifiedLight.Content = null;
				_lightTransformationController.UnsubscribeEvents();
			}
			if (lbLights.SelectedIndex == -1)
			{
				TheStorage.SelectedObject = null;
				return;
			}
			TheStorage.SelectedObject = TheStorage.Lights[lbLights.SelectedIndex];

			activeLight = TheStorage.Lights[lbLights.SelectedIndex].Light;
			chkLightVisibility.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Visible") { Source = TheStorage.Lights[lbLights.SelectedIndex] });
			slLightBrightness.SetBinding(RangeBase.ValueProperty, new Binding("Brightness") { Source = TheStorage.Lights[lbLights.SelectedIndex] });
			// The light moves into the holder only when it was in lightsModel; a hidden light is
			// not there, so it stays out of the scene.
			if (lightsModel.Children.Remove(activeLight))
			{
				modifiedLight.Content = activeLight;
			}

			if (activeLight is DirectionalLight)
			{
				_lightSphere.Center = (-(activeLight as DirectionalLight).Direction).ToPoint3D();
			}
			else if (activeLight is PointLight)
			{
				_lightSphere.Center = (activeLight as PointLight).Position;
			}
			// An ambient light has no position, so its marker sphere is hidden and cannot be
			// turned on.
			chkSphereVisibility.IsChecked = !(activeLight is AmbientLight);
			chkSphereVisibility.IsEnabled = !(activeLight is AmbientLight);
			_lightTransformationController.SubscribeEvents();
		}

		/// <summary>
		/// The Contains checks keep the sphere from being added twice, since WPF does not allow the
		/// same visual in the collection twice.
		/// </summary>
		private void chkSphereVisibility_Checked(object sender, RoutedEventArgs e)
		{
			if (!rootVisual.Children.Contains(_lightSphere.Model))
			{
				rootVisual.Children.Add(_lightSphere.Model);
			}
		}

		private void chkSphereVisibility_Unchecked(object sender, RoutedEventArgs e)
		{
			if (rootVisual.Children.Contains(_lightSphere.Model))
			{
				rootVisual.Children.Remove(_lightSphere.Model);
			}
		}

		/// <summary>
		/// Entering the Lights tab selects the first light if none is selected, and shows the
		/// marker. Leaving it hides the marker and puts the size slider back to 0 with its handler
		/// detached. The sphere therefore keeps its current radius while the slider starts over
		/// from 0.
		/// </summary>
		private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.AddedItems.Contains(tiLights) && Storage.Instance.Lights.Count > 0 && lbLights.SelectedIndex == -1)
			{
				lbLights.SelectedIndex = 0;
			}
			if (e.AddedItems.Contains(tiLights) && lbLights.SelectedIndex >= 0)
			{
				chkSphereVisibility.IsChecked = true;
			}
			if (e.RemovedItems.Contains(tiLights))
			{
				slSphereSize.ValueChanged -= SlSphereSize_OnValueChanged;
				slSphereSize.Value = 0;
				chkSphereVisibility.IsChecked = false;
				slSphereSize.ValueChanged += SlSphereSize_OnValueChanged;
			}
			activateLightControls();
		}

		private void activateLightControls()
		{
			spLightControls.Visibility = lbLights.SelectedIndex == -1 ? Visibility.Collapsed : Visibility.Visible;
			btnLightEdit.IsEnabled = btnLightDel.IsEnabled = !(lbLights.SelectedIndex == -1);
		}

		private void lbLights_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				BtnLightDelClick(sender, e);
			}
		}

		private void AboutProgram_Click(object sender, RoutedEventArgs e)
		{
			var about = new About();
			about.ShowDialog();
		}

		/// <summary>
		/// Creates an instance of the Ruby global UiMaker and lets its generate_controls add
		/// controls for the model to spControls. This relies on the scripts loaded at stage 2;
		/// before that the lookup fails.
		/// </summary>
		private void GenerateControls(object model)
		{
			object ui_generator_class = MainWindow.ruby_engine.Runtime.Globals.GetVariable("UiMaker");
			dynamic ui_generator = MainWindow.ruby_engine.Operations.CreateInstance(ui_generator_class);
			ui_generator.generate_controls(model, this.spControls);
		}

		/// <summary>
		/// Rebuilds the properties panel for the new tree selection. A model shows its property
		/// controls, script-made controls, its own UI elements and its palette. A group shows only
		/// the properties its models share with one type. No selection clears the selected object.
		/// </summary>
		private void tvModelTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			var title = "";
			bool wasReadOnly = TheHistoryManager.ReadOnly;
			// History is made read-only while the controls are built and filled, so setting their
			// initial values records no undo entries. The earlier state is restored at the end.
			TheHistoryManager.ReadOnly = true;
			spControls.Children.Clear();
			var holder = e.NewValue as IModel3DHolder;
			if (holder != null)
			{
				var model = holder.Model;
				title = model.Title;
				Storage.Instance.SelectedObject = model;
				foreach (var property in model.GetProperties())
				{
					var uiControl = model.GetControl(property);
					if (uiControl == null) continue;
					uiControl.SetModelPropertyAccessor(model, property);
					uiControl.Value = model.GetProperty(property);
					(model as IObjectWithMetaData).PropertyChanged += new PropertyChangedHandler(uiControl, property).PropertyChanged;
					ShowControl(uiControl);
				}
				GenerateControls(model);
				foreach (var uiElementWithMetaData in model.GetUIElements())
				{
					var uiElement = uiElementWithMetaData.Element;
					if (uiElementWithMetaData.Text != "")
					{
						var label = new Label {Content = uiElementWithMetaData.Text};

						if (uiElementWithMetaData.IsTextOnTop)
						{
							spControls.Children.Add(label);
						}
						else
						{
							// An element can have only one parent. A StackPanel wrapper left from
							// an earlier selection is emptied first, so the element can be put
							// into a new one.
							var parent = uiElement.Parent as StackPanel;
							if (parent != null)
								parent.Children.Clear();
							var stackpanel = new StackPanel();
							stackpanel.Orientation = Orientation.Horizontal;
							stackpanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
							uiElement.Width = 160;
							stackpanel.Children.Add(uiElement);
							stackpanel.Children.Add(label);
							uiElement = stackpanel;
						}
					}
					uiElement.Margin = new Thickness(3);
					spControls.Children.Add(uiElement);
				}
				AdjustPaletteDisplay(model);
			}
			else
			{
				var group = e.NewValue as IModelGroup;
				if (group != null)
				{
					title = group.Title;
					var models = Storage.Instance.GetAllModels(group);
					if (models.Count > 0)
					{
						// The palette shows the first model in texturing mode, or the first model
						// when none is in that mode.
						IModel3DWithMetaData model = models[0];
						foreach (IModel3DWithMetaData candidate in models)
						{
							if (((Model3DWithMetaData) candidate).TexturingMode)
							{
								model = candidate;
								break;
							}
						}
						AdjustPaletteDisplay(model);
						// Keeps only properties found on every model whose type is the same on all
						// of them. With A {Color, Opacity} and B {Color, Opacity, Outline},
						// {Color, Opacity} remain, and Opacity is dropped if it is double on A but
						// int on B.
						var properties = new HashSet<string>(models[0].GetProperties());
						foreach (IModel3DWithMetaData groupModel in models)
						{
							properties.IntersectWith(groupModel.GetProperties());
						}

						var propertyTypes = new Dictionary<string, Type>();
						foreach (string property in properties)
						{
							foreach (Type type in models.Select(groupModel => groupModel.GetPropertyType(property)))
							{
								if (!propertyTypes.ContainsKey(property))
								{
									propertyTypes[property] = type;
								}
								else if (propertyTypes[property] != type)
								{
									propertyTypes.Remove(property);
									break;
								}
							}
						}
						var groupPropertyAccessor = new ModelGroupPropertyAccessor(group);
						foreach (var property in propertyTypes.Keys)
						{
							// The control comes from the first model that offers one for the
							// property, while the group accessor makes it read and write the whole
							// group.
							UIControl uiControl = null;
							foreach (var groupModel in models)
							{
								uiControl = groupModel.GetControl(property);
								if (uiControl != null)
									break;
							}
							if (uiControl != null)
							{
								// SetModelPropertyAccessor reads the group's value; showing it writes nothing back.
								uiControl.SetModelPropertyAccessor(groupPropertyAccessor, property);
								ShowControl(uiControl);
							}
						}
					}
				}
				else
				{
					Storage.Instance.SelectedObject = null;
				}
			}
			modelControlsPane.Title = string.Format(Utils.GetUIString("PropertiesOf"), title);
			TheHistoryManager.ReadOnly = wasReadOnly;
		}

		/// <summary>
		/// Lays out a control by its TitlePosition; Left shows the control with no label.
		/// </summary>
		private void ShowControl(UIControl uiControl)
		{
			Label titleControl = new Label {Content = uiControl.Title};
			switch (uiControl.TitlePosition)
			{
				case TitlePositionEnum.Left:
					spControls.Children.Add(uiControl.Control);
					break;
				case TitlePositionEnum.Top:
					spControls.Children.Add(titleControl);
					spControls.Children.Add(uiControl.Control);
					break;
				case TitlePositionEnum.Bottom:
					spControls.Children.Add(uiControl.Control);
					spControls.Children.Add(titleControl);
					break;
				case TitlePositionEnum.Right:
				case TitlePositionEnum.InsideLeft:
					var parent = uiControl.Control.Parent as StackPanel;
					if (parent != null)
						parent.Children.Clear();
					var stackpanel = new StackPanel {Orientation = Orientation.Horizontal};
					uiControl.Control.VerticalAlignment = System.Windows.VerticalAlignment.Center;
					stackpanel.Children.Add(uiControl.Control);
					// InsideLeft controls show the title as their own caption; Right puts a label after the control.
					if (uiControl.TitlePosition == TitlePositionEnum.Right)
						stackpanel.Children.Add(titleControl);
					spControls.Children.Add(stackpanel);
					break;
			}
		}

		private void tvModelTree_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				BtnDelClick(sender, e);
			}
		}

		/// <summary>
		/// The copy is named "Copy of X", or "Copy (1) of X", "Copy (2) of X" and so on while a
		/// title is taken. It starts from the live scene transform and the old camera's scale, with
		/// a cloned camera.
		/// </summary>
		private void btnCameraAdd_Click(object sender, RoutedEventArgs e)
		{
			CameraWithMetaData oldCamera = (CameraWithMetaData) (lbCameras.SelectedItem);
			string newTitle = "Copy of " + oldCamera.Title;
			int l = 1;
			while (TheStorage.Cameras.Any(camera => camera.Title == newTitle))
			{
				newTitle = "Copy (" + l + ") of " + oldCamera.Title;
				l++;
			}
			var transform = rootVisual.Transform;
			var scale = oldCamera.Scale;
			var camera = oldCamera.Camera.Clone();
			var newCamera = new CameraWithMetaData(camera, DateTime.Now.Ticks.ToString(), newTitle)
			{
                Transform = transform,
				Scale = scale
			};
			var dialog = new CameraDialogBox(newCamera);
			dialog.ShowDialog();
			if (dialog.DialogResult ?? false)
			{
				TheStorage.AddCamera(newCamera);
			}
            lbCameras.SelectedItem = newCamera;
		}

		/// <summary>
		/// The dialog result is not checked: the camera is reapplied to the viewport after every
		/// edit.
		/// </summary>
		private void btnCameraEdit_Click(object sender, RoutedEventArgs e)
		{
			var cam = (CameraWithMetaData) (lbCameras.SelectedItem);
			var dialog = new CameraDialogBox(cam);
			dialog.ShowDialog();
			OnSelectedCameraChanged(cam, cam);
		}

		private void btnCameraDel_Click(object sender, RoutedEventArgs e)
		{
			// The last remaining camera cannot be removed.
			if (TheStorage.Cameras.Count > 1)
			{
				TheStorage.RemoveCamera((ICameraWithMetaData)lbCameras.SelectedItem);
			}
		}

		private void lbLights_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			BtnLightEditClick(sender, e);
		}

		/// <summary>
		/// A dropped file from the history's shots folder stands for an earlier load. Its name
		/// "shot-&lt;pathid&gt;.jpg" gives the pathid, the welcome page turns that into a
		/// "first|second" string, and the proxy's FindDataFile maps the two parts to the data file
		/// to load. Any other dropped file is loaded as it is.
		/// </summary>
		private void Window_Drop(object sender, DragEventArgs e)
		{
			if (e.Data is DataObject && ((DataObject) e.Data).ContainsFileDropList())
			{
				foreach (var dataObject in ((DataObject) e.Data).GetFileDropList())
				{
					if (dataObject.IndexOf(@"webby\shots\")>=0)
					{
						// this is user shot drag from history
						var shot_id = System.IO.Path.GetFileNameWithoutExtension(dataObject).Replace("shot-", "");
						var result = (string) welcomeBrowser.InvokeScript("GetDataFileFromDraggedPart", new object[] { shot_id });
						var parts = result.Split(new char[] { '|' });
						var fn = ((EngineProxyForCOM)welcomeBrowser.ObjectForScripting).FindDataFile(parts[0], parts[1]);
						TheStorage.LoadData(fn, true, "window_drop_dir");
					}
					else {
						TheStorage.LoadData(dataObject, true, "window_drop");
					}
				}
			}
		}

		private void Window_PreviewDrop(object sender, DragEventArgs e)
		{
			bool dropEnabled = e.Data != null && ((DataObject) e.Data).ContainsFileDropList();
			if (dropEnabled)
			{
				e.Effects = DragDropEffects.Copy;
			}
		}

		/// <summary>
		/// A double-click toggles the model's outline and refreshes the Outline control to show the
		/// new state.
		/// </summary>
		private void tvModelTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var selected = tvModelTree.SelectedItem;
			if (selected is IModel3DHolder)
			{
				var model = (selected as IModel3DHolder).Model;
				model.SetProperty("Outline", !model.Outline);
				model.GetControl("Outline").RefreshControl();
			}
		}

		private void lbCameras_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				btnCameraDel_Click(sender, e);
			}
		}

		/// <summary>
		/// Restores the saved dock layout when the file exists, then opens the welcome and
		/// scripting pages in their browsers.
		/// </summary>
		private void DockManager_Loaded(object sender, RoutedEventArgs e)
		{
			if (System.IO.File.Exists(layoutXml))
			{
				DockManager.RestoreLayout(layoutXml);
			}
			welcomeWindow.Activate();
			openBrowserPage(welcomeBrowser, "welcome.html");
			openBrowserPage(scriptingBrowser, "scripting.html");
			if (MakeStartupMainViewVisible)
				MakeMainViewVisible();
		}

		/// <summary>
		/// Saves the layout and config on close and logs the running time in minutes.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			DockManager.SaveLayout(layoutXml);
			Config.SaveToFile(ConfigXml);
			Logger.Eventry("finish", "value", ProgramRunningTime().TotalMinutes.ToString());
		}

		public TimeSpan ProgramRunningTime()
		{
			var thisprocess = System.Diagnostics.Process.GetCurrentProcess();
			var startTime = thisprocess.StartTime;
			var runningTime = DateTime.Now - startTime;
			return runningTime;
		}

		private void mnLanguage_Checked(object sender, RoutedEventArgs e)
		{
			// An empty LocaleString selects the default language.
			if (mnLanguageDefault == sender)
				Config.LocaleString = "";
			if (mnLanguageRussian == sender)
				Config.LocaleString = "ru-RU";
			if (mnLanguageEnglish == sender)
				Config.LocaleString = "en-US";
			// Checking one language unchecks the others.
			foreach (var item in new[] { mnLanguageDefault, mnLanguageEnglish, mnLanguageRussian })
				if (item != sender) item.IsChecked = false;
		}

		/// <summary>
		/// Re-checks an item when unchecking it would leave no language checked. The unchecks made
		/// from mnLanguage_Checked don't trigger this, because the sender is already checked by
		/// then.
		/// </summary>
		private void mnLanguage_Unchecked(object sender, RoutedEventArgs e)
		{
			var menuItems = new[] { mnLanguageDefault, mnLanguageEnglish, mnLanguageRussian };
			var currentItem = (MenuItem) sender;
			if (!menuItems.Any(item => item.IsChecked))
				currentItem.IsChecked = true;
		}

		private void BtnCameraReset_OnClick(object sender, RoutedEventArgs e)
		{
			// this will reset both camera and scene
			this.rootVisual.Transform = Transform3D.Identity;
		}

		/// <summary>
		/// If the pane is visible it is brought to the front, otherwise it is shown again; the
		/// other pane menu items below work the same way.
		/// </summary>
		private void ControlsMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if ((controlsPane.IsVisible))
			{
				controlsPane.Activate();
			}
			else
			{
				controlsPane.Show();
			}
		}

		private void HintsMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if ((hintsPane.IsVisible))
			{
				hintsPane.Activate();
			}
			else
			{
				hintsPane.Show();
			}
		}

		bool _isControlPressed;

		internal bool _isShiftPressed;

		/// <summary>
		/// Only left Ctrl and left Shift are tracked. The hint list is rebuilt only when one of
		/// them changes, so it shows the actions for the modifiers now held.
		/// </summary>
		private void Window_KeyEvent(object sender, KeyEventArgs e)
		{
			var keyPressed = Keyboard.IsKeyDown(Key.LeftCtrl);
			var shiftPressed = Keyboard.IsKeyDown(Key.LeftShift);
			if (_isControlPressed != keyPressed || _isShiftPressed != shiftPressed)
			{
				HintItem.RefreshActionList(Config, keyPressed, shiftPressed);
			}
			_isControlPressed = keyPressed;
			_isShiftPressed = shiftPressed;
		}

		#region --helping commands executed in this class--

		/// <summary>
		/// Opens the help address with the shell's default handler.
		/// </summary>
		private void HelpCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.viewer-support.example");
		}

		#endregion

		private void WelcomeMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if ((welcomeWindow.IsVisible))
			{
				welcomeWindow.Activate();
			}
			else
			{
				welcomeWindow.Show();
			}
		}

		private void welcomeBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
		{
			if (e.Uri == null) return;
			var url = e.Uri.ToString();
			if (url.IndexOf(".html") < 0)
			{
				e.Cancel = true;
				var filename = url.Replace("file:///", "");
				TheStorage.LoadData(filename, true, "browser_drop");
			}
		}

		private void viewportPane_IsActiveDocumentChanged(object sender, EventArgs e)
		{
			if ((viewportPane.IsActiveContent || viewportPane.IsActiveDocument))
			{
				// Keyboard focus goes to the menu and then to the viewport pane, which takes it
				// away from any panel control.
				mainMenu.Focus();
				// calm down all controls that may still have keyboard focus - e.g. sliders
				viewportPane.Focus();
			}
		}

		private void SupportMenuItem_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start("http://www.viewer-support.example/tehpodderzhka");
		}

		/// <summary>
		/// Stage 2 is delayed one second after load, so the window appears before the scripts boot.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			tmrInitStage2.Tick += OnInitStage2Event;
			tmrInitStage2.Interval = TimeSpan.FromSeconds(1);
			tmrInitStage2.Start();
		}

		private void HistoryMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if (historyPane.IsVisible)
			{
				historyPane.Activate();
			}
			else
			{
				historyPane.Show();
			}
		}

		/// <summary>
		/// Moving the selection moves the history's active position, which the history manager
		/// applies.
		/// </summary>
		private void lbHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			TheHistoryManager.ActiveIndex = lbHistory.SelectedIndex;
		}

		private void RedoCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Redo is possible while an item follows the active one: with 3 items, index 2
			// disables it and index 1 enables it.
			btnRedo.IsEnabled = e.CanExecute = TheHistoryManager.ActiveIndex < TheHistoryManager.Items.Count - 1;
		}

		private void UndoCmdCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// ActiveIndex -1 means no item is applied, so Undo is disabled.
			btnUndo.IsEnabled = e.CanExecute = TheHistoryManager.ActiveIndex >= 0;
		}

		private void UndoCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			// Clearing the light selection first commits any pending light drag and moves the
			// light back to lightsModel before the history is rewound.
			lbLights.SelectedIndex = -1;
			TheHistoryManager.Undo();
		}

		private void RedoCmdExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			lbLights.SelectedIndex = -1;
			TheHistoryManager.Redo();
		}

		private void ClearHistory_OnClick(object sender, RoutedEventArgs e)
		{
			TheHistoryManager.Clear();
		}

		private void ResetToInit_Click(object sender, RoutedEventArgs e)
		{
			// History is cleared before the reset, so the reset's changes aren't undone through
			// old entries.
			TheHistoryManager.Clear();
			TheStorage.ResetAndInit();
		}

		/// <summary>
		/// Redraws the viewport, then waits until the dispatcher has processed layout and rendering
		/// before returning.
		/// </summary>
		public void Refresh()
		{
			this.viewPort3D.Refresh();
			this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, EmptyDelegate);
 		}

		#region stuff to manipulate for plugins, invoked via ruby-script

		public Menu GetMenu()
		{
			return mainMenu;
		}

		/// <summary>
		/// Searches only the top-level menu items, matching their Uid with or without a "menu"
		/// prefix: id "File" finds Uid "menuFile" or "File".
		/// </summary>
		public MenuItem GetMenuItem(string id = "")
		{
			for (int i = 0; i < mainMenu.Items.Count; i++)
			{
				var tmp = (MenuItem) mainMenu.Items[i];
				if (tmp.Uid == "menu" + id || tmp.Uid == id)
					return tmp;
			}
			return null;
		}

		#endregion

		/// <summary>
		/// Opens output.log from the exe folder in baretail.exe from the same folder. The log path
		/// is quoted in case it contains spaces.
		/// </summary>
		private void statusBar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			string arguments = "\""+ProgramExeDirectory + "\\output.log\"";
			string baretailPath = ProgramExeDirectory + "\\baretail.exe";
			Logger.Info("Invoking: {0} {1}", baretailPath, arguments);
			System.Diagnostics.Process.Start(baretailPath, arguments);
		}

		private void SaveSession_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new SaveFileDialog { DefaultExt = SessionExt, AddExtension = true, Filter = "*.session|*.session" };
			var result = dlg.ShowDialog();
			if (!(result ?? false))
			{
				return;
			}
			// The using block closes the file even when saving throws.
			using (Stream fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
				TheHistoryManager.SaveSession(fs);
			Logger.Info("Session is successfully saved to file " + dlg.FileName);
		}

		private void LoadSession_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new OpenFileDialog { DefaultExt = SessionExt, AddExtension = true, Filter = "*.session|*.session" };
			var result = dlg.ShowDialog();
			if (!(result ?? false))
			{
				return;
			}
			// The session file is opened with no sharing and closed after LoadSession returns.
			Stream fs = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.None);
			bool success = TheHistoryManager.LoadSession(fs);
			fs.Close();
			string operationResult = success ? "Session is successfully loaded from file " : "Failed to load session from file ";
			Logger.Info(operationResult + dlg.FileName);
		}

		private void LoadState_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var dlg = new OpenFileDialog { DefaultExt = StateExt, AddExtension = true, Filter = "*.state|*.state" };
			var result = dlg.ShowDialog();
			if (!(result ?? false))
			{
				return;
			}
			bool success = TheStorage.LoadFromFile(dlg.FileName);
			string operationResult = success ? "State is successfully loaded from file " : "Failed to load state from file ";
			Logger.Info(operationResult + dlg.FileName);
		}

		private void SaveState_Executed(object sender, ExecutedRoutedEventArgs e)
		{
            var dlg = new SaveFileDialog {DefaultExt = StateExt, AddExtension = true, Filter = "*.state|*.state"};
			var result = dlg.ShowDialog();
			if (!(result ?? false))
			{
				return;
			}
			using (Stream fs = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
				TheStorage.SaveState(fs);
			Logger.Info("State is successfully saved to file " + dlg.FileName);
		}

		private void PropertiesMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if ((modelControlsPane.IsVisible))
			{
				modelControlsPane.Activate();
			}
			else
			{
				modelControlsPane.Show();
			}
		}

		private void ScriptingMenuItem_OnClick(object sender, RoutedEventArgs e)
		{
			if (scriptingWindow.IsVisible)
			{
				scriptingWindow.Activate();
			}
			else
			{
				scriptingWindow.Show();
			}
		}

		/// <summary>
		/// The slider works on a log scale: each step of +1 doubles the radius. Going from 0 to 2
		/// multiplies it by 4, and then going to -1 divides it by 8.
		/// </summary>
		private void SlSphereSize_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			_lightSphere.Radius *= Math.Pow(2, e.NewValue - e.OldValue);
		}

		FileSystemWatcher pluginFilesWatcher;
		/// <summary>
		/// Set when the reload button is pressed and cleared each time the button is shown again;
		/// IsButtonClicked returns it.
		/// </summary>
		bool button_clicked = false;
		/// <summary>
		/// Action run when the reload button is clicked, set by ActivateButton.
		/// </summary>
		Action button_onclick = null;

		/// <summary>
		/// Watches only last-write changes to files that match the mask, in subfolders too.
		/// StartScriptingRuntime uses it with "*.rb" on the Scripting folder.
		/// </summary>
		private void InstallPluginsFilesWatcher(string path, string mask = "*.*")
		{
			Logger.Info("MainWindow: Installing files monitor on {0} for mask {1}", path, mask);
			pluginFilesWatcher = new FileSystemWatcher();
			pluginFilesWatcher.Path = path;
			pluginFilesWatcher.NotifyFilter = NotifyFilters.LastWrite;
			pluginFilesWatcher.Filter = mask;
			pluginFilesWatcher.IncludeSubdirectories = true;
			pluginFilesWatcher.Changed += pluginFilesWatcherOnChanged;
			pluginFilesWatcher.EnableRaisingEvents = true;
		}

		private void pluginFilesWatcherOnChanged(object source, FileSystemEventArgs e)
		{
			// This handler runs on the watcher thread. ActivateButton marshals to the UI thread
			// itself, and the script is run there too.
			if (lastLoadDataFilePath != null)
				ActivateButton("Reload...", () => this.LoadData(lastLoadDataFilePath, true, "reload_button"));

			// Single quotes are escaped for a Ruby single-quoted literal, so "a'b.rb" becomes
			// "a\'b.rb" inside load '...'. The script runs in the shared string scope.
			Logger.Info("I see plugin changed: {0} and so I reload it, and show 'Reload data' button on screen.", e.FullPath);
			var loadme = e.FullPath.Replace("'", "\\'");
			this.Dispatcher.Invoke(new Action(() => ExecScriptString("load '" + loadme + "'")));
		}

		/// <summary>
		/// Always runs synchronously on the UI thread. An empty title hides the panel. Any other
		/// title shows it, resets the clicked flag and stores the handler.
		/// </summary>
		public void ActivateButton(string title, System.Action handler = null)
		{
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
			{
				if (title == "")
				{
					stackPanelReload.Visibility = Visibility.Hidden;
				}
				else
				{
					stackPanelReload.Visibility = Visibility.Visible;
					buttonReloadData.Content = title;
					button_clicked = false;
					button_onclick = handler;
				}
			}
				));
		}

		public void DeactivateButton()
		{
			ActivateButton("");
		}

		public bool IsButtonClicked()
		{
			// let the dispatcher process pending work so the button state is up to date
			this.Dispatcher.Invoke(DispatcherPriority.ContextIdle, EmptyDelegate);
			return button_clicked;
		}

		/// <summary>
		/// Hides the panel, records the click for IsButtonClicked and runs the stored action, if
		/// any.
		/// </summary>
		private void buttonReloadData_Click(object sender, RoutedEventArgs e)
		{
			stackPanelReload.Visibility = Visibility.Hidden;
			button_clicked = true;
			if (button_onclick != null)
				button_onclick();
		}

		private void buttonCloseReload_Click(object sender, RoutedEventArgs e)
		{
			stackPanelReload.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Both fields pass state to the hit-test callbacks; FindModelByPoint sets them before the
		/// test and clears the filter afterwards. Because they are shared, only one search can run
		/// at a time.
		/// </summary>
		Model3DWithMetaData findmodel_onlymodel = null;
		RayMeshGeometry3DHitTestResult findmodel_hittestresult = null;
		protected HitTestFilterBehavior FindModelByPointFilter(DependencyObject o)
		{
			// Every model visual is tested, or only the requested model's one. The Viewport3DVisual
			// must continue so the test reaches its children. Every other visual is skipped
			// itself, but its children are still visited.
			if (o is ModelVisual3D && (findmodel_onlymodel == null || findmodel_onlymodel.Model == (ModelVisual3D) o))
				return HitTestFilterBehavior.Continue;
			if (o is Viewport3DVisual)
				return HitTestFilterBehavior.Continue;
			return HitTestFilterBehavior.ContinueSkipSelf;
		}

		/// <summary>
		/// Stops at the first result. Only a ray-mesh hit on a ModelVisual3D is stored, so a first
		/// hit of any other kind leaves the result null.
		/// </summary>
		protected HitTestResultBehavior FindModelByPointResult(HitTestResult hitresult)
		{
			var rayResult = hitresult as RayMeshGeometry3DHitTestResult;
			if (rayResult != null)
			{
				if (hitresult.VisualHit is ModelVisual3D)
				{
					findmodel_hittestresult = hitresult as RayMeshGeometry3DHitTestResult;
					return HitTestResultBehavior.Stop;
				}
				Logger.Info("..FindModelByPointResult - hitresult.VisualHist is not a MovelVisual3D");
			}
			else
			{
				Logger.Info("..FindModelByPointResult - hitresult is not a RayMeshGeometry3DHitTestResult");
			}
			return HitTestResultBehavior.Stop;
		}

		/// <summary>
		/// Hit-tests the viewport at a point, optionally only against one model's visual. Returns
		/// the mesh hit with its triangle's vertex indices, or null.
		/// </summary>
		public RayMeshGeometry3DHitTestResult FindModelByPoint(Point pt, Model3DWithMetaData onlymodel=null)
		{
			findmodel_onlymodel = onlymodel;
			findmodel_hittestresult = null;
			VisualTreeHelper.HitTest(viewPort3D,
				FindModelByPointFilter,
				FindModelByPointResult,
				new PointHitTestParameters(pt));
			findmodel_onlymodel = null;
			return findmodel_hittestresult;
		}

		/// <summary>
		/// Finds the storage model that owns the hit visual by scanning every model. Returns null
		/// when the visual belongs to none of them, such as the light sphere.
		/// </summary>
		public IModel3DWithMetaData ModelFromHitResult(HitTestResult r)
		{
			if (!(r.VisualHit is ModelVisual3D))
				return null;

			var model = (ModelVisual3D) r.VisualHit;
			var models = Storage.Instance.GetAllModels(null);
			foreach (var modelV3D in models)
				if (modelV3D.Model == model)
					return modelV3D;
			return null;
		}

		// the current drawing under the cursor
		public Hit hit = null;

		/// <summary>
		/// On a hit, the hit triangle's three vertices are read from the model's mesh through the
		/// hit's vertex indices. They become the new hit marker, the model raises its HitTested
		/// event and is selected in the tree. A miss removes any existing marker and records the
		/// removal in history.
		/// </summary>
		private void SceneHit(double x, double y, double z)
		{
			Hit oldhit = hit;
			Logger.Info("Checking hit at {0},{1}", x, y);
			HitTestResult visualHitRelativeToCamera;
			ModelVisual3D visual;
			if (GetHitTestResult(new Point(x, y), out visualHitRelativeToCamera, out visual))
			{
				// that's short: knowing ModelVisual3D gives us a link to Model3DWithMetaData
				IModel3DWithMetaData hitModel = ModelFromHitResult(visualHitRelativeToCamera);
				if (hitModel != null && visualHitRelativeToCamera is RayMeshGeometry3DHitTestResult r)
				{	
					var m = hitModel as Model3DWithMetaData;
					var m1 = m.Mesh.Positions[r.VertexIndex1];
					var m2 = m.Mesh.Positions[r.VertexIndex2];
					var m3 = m.Mesh.Positions[r.VertexIndex3];
					Logger.Info("Indices are: {0} {1} {2}", r.VertexIndex1, r.VertexIndex2, r.VertexIndex3);
					hit = new Hit(m1,m2,m3);
					Logger.Info("Position of first vertice is: {0} {1} {2}", m1.X, m1.Y, m1.Z);
					m.FireHitTested(r.VertexIndex1, r.VertexIndex2, r.VertexIndex3);
					SelectModelInTreeByName(hitModel.Name);
					
				}
			}
			else
			{
				Logger.Info("Hit test found nothing");
				if (hit != null)
				{
					hit.Remove();
					hit = null;
					HistoryManager.Instance.Add(new SceneHitHistoryItem(oldhit, null, null));
				}
			}
		}

		/// <summary>
		/// Uses the topmost visual at the point and reports success only when it is a
		/// ModelVisual3D.
		/// </summary>
		private bool GetHitTestResult(Point location, out HitTestResult result, out ModelVisual3D visual)
		{
			result = VisualTreeHelper.HitTest(viewPort3D, location);
			if (result != null && result.VisualHit is ModelVisual3D)
			{
				visual = (ModelVisual3D) result.VisualHit;
				return true;
			}
			else
			{
				visual = null;
				return false;
			}
			
		}

		public void SelectModelInTreeByName(string name)
		{
			var item = Storage.Instance.GetModelHolderFromTreeByName(name);
			SetSelectedItem(ref tvModelTree, item);
		}
		/// <summary>
		/// A tree item's container exists only once its parent is expanded. When it is missing, the
		/// parent is selected and expanded first by recursion, layout is updated and the TreeView
		/// is asked again. TreeViewItem.Select is non-public, so it is called by reflection. All
		/// errors are swallowed, for example an unknown name.
		/// </summary>
		public static void SetSelectedItem(ref TreeView control, object item)
		{
			try
			{
				var container = (DependencyObject) control.ItemContainerGenerator.ContainerFromItem(item);
				if (container == null)
				{
					SetSelectedItem(ref control, (item as IModelTreeNode).Parent);
					control.UpdateLayout();
					container = (DependencyObject)control.ItemContainerGenerator.ContainerFromItem(item);
				}
				((TreeViewItem) container).IsSelected = true;
				((TreeViewItem)container).IsExpanded = true;
				MethodInfo selectMethod = typeof(TreeViewItem).GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Instance);
				selectMethod.Invoke(container, new object[] { true });
			}
			catch { }
		}

		/// <summary>
		/// Created on first use and then shared. Scripts see the window, storage, importer,
		/// exporter, a logger and the program folder with a trailing backslash, and anything they
		/// define there remains for later runs.
		/// </summary>
		ScriptScope common_script_scope = null;
		public ScriptScope CreateScriptScope()
		{
			if (common_script_scope == null)
			{
				var scope = ruby_engine.CreateScope();
				scope.SetVariable("engine", this);
				scope.SetVariable("scene", TheStorage);
				scope.SetVariable("importer", TheImporter);
				scope.SetVariable("exporter", TheExporter);
				scope.SetVariable("logger", new Logger());
				scope.SetVariable("sharpeye_root", ProgramExeDirectory+"\\");
				common_script_scope = scope;
			}
			return common_script_scope;
		}

		/// <summary>
		/// A bare file name, with no slash of either kind, is looked for in the program folder, so
		/// "x.rb" becomes "&lt;exe&gt;\x.rb". A path with a slash is used as given. After the file
		/// runs, finalize_models is evaluated in the same scope; if it fails, the call returns
		/// false like any other error.
		/// </summary>
		public bool ExecScript(string scriptpath, ScriptScope scope_to_use = null)
		{
			Logger.Info(string.Format("ExecScript: {0} ", scriptpath));
			if ((scriptpath.IndexOf("\\") < 0) && (scriptpath.IndexOf("/") < 0))
			{
				scriptpath = ProgramExeDirectory + "\\" + scriptpath;
				Logger.Info("Converted to path: {0}", scriptpath);
			}

			if (!System.IO.File.Exists(scriptpath))
			{
				Logger.Info(string.Format("Skipped exec of {0} because it is not exist", scriptpath));
				return false;
			}

			try
			{
				ScriptScope scope = scope_to_use != null ? scope_to_use : CreateScriptScope();
				ruby_engine.ExecuteFile(scriptpath, scope);
				
				// finish models
				ruby_engine.Execute("finalize_models", scope);
				
			}
			catch (IronRuby.Builtins.SyntaxError error)
			{
				var eInfo = IronRuby.Runtime.RubyExceptionData.GetInstance(error);
				foreach (System.Collections.DictionaryEntry pair in error.Data)
					Logger.Info(string.Format("#error {0}:{1}", pair.Key, pair.Value));
				Logger.Info("#error Backtrace:");
				for (int i = 0; i < eInfo.Backtrace.Count; i++)
					Logger.Info("  " + eInfo.Backtrace[i]);
				return false;
			}
			catch (Exception error)
			{
				var eInfo = IronRuby.Runtime.RubyExceptionData.GetInstance(error);
				Logger.Info("#error Message: " + eInfo.Message);
				Logger.Info("#error Backtrace:");
				if (eInfo.Backtrace == null)
				{
					Logger.Info("#error backtrace not available");
				}
				else
				{
					// Normally the whole backtrace is logged, up to 100000 lines. Once a line
					// mentions MainWindow.xaml.cs, the guard is set to 5 and the loop ends after 4
					// more lines, unless another such line resets it.
					for (int i = 0, always_enough_guard = 100000; i < eInfo.Backtrace.Count && always_enough_guard > 0; i++, always_enough_guard--)
					{
						var line = eInfo.Backtrace[i].ToString();
						Logger.Info("  " + line);
						if (line.IndexOf("MainWindow.xaml.cs")>=0)
							always_enough_guard = 5; // Don't want to show a lot of useless c# lines
					}
				}
				return false;
			}
			return true;
		}

		private ScriptScope stringy_scope = null;
		/// <summary>
		/// The lazily set scope is the same shared scope CreateScriptScope returns. Text with a
		/// newline is run as an auto-detected source, and a single line is executed directly. Any
		/// error is logged and gives false.
		/// </summary>
		public bool ExecScriptString(string scriptstring, ScriptScope scope_to_use=null, bool log_result=false)
		{
			if (stringy_scope == null)
			{
				stringy_scope = CreateScriptScope();
			}
			ScriptScope scope = scope_to_use != null ? scope_to_use : stringy_scope;

			try
			{
				if (scriptstring.IndexOf('\n') >= 0)
				{
					var src = ruby_engine.CreateScriptSourceFromString(scriptstring, SourceCodeKind.AutoDetect);
					src.Execute(scope);
				}
				else
				{
					ruby_engine.Execute(scriptstring, scope);
				}
			}
			catch (Exception error)
			{
				Logger.Info(error.ToString());
				return false;
			}
			return true;
		}

		private void StartScriptingRuntime()
		{
			// Makes this assembly's types available to Ruby code before the boot script runs.
			ruby_runtime.LoadAssembly(GetType().Assembly);

			var search_path = ruby_engine.GetSearchPaths()
				.ToList();
			search_path.Add(ProgramExeDirectory);
			search_path.Add(ProgramExeDirectory + "\\IronRuby\\Lib\\ironruby");
			search_path.Add(ProgramExeDirectory + "\\IronRuby\\Lib\\Ruby\\1.9.1");
			search_path.Add(ProgramExeDirectory + "\\Scripting");
			search_path.Add(ProgramExeDirectory + "\\Scripting\\.system");

			ruby_engine.SetSearchPaths(search_path);

			Logger.Info("Passing control to boot.rb ##start");
			// The path contains a slash, so ExecScript keeps it relative to the current directory.
			if (ExecScript(@"scripting/.system/boot.rb"))
				Logger.Info("boot ready. ##done");
			else
				Logger.Info("boot.rb error ##done");

			// The script watcher is installed whether or not the boot succeeded.
			InstallPluginsFilesWatcher(ScriptPath, "*.rb");
		}

		private readonly DispatcherTimer tmrInitStage2 = new DispatcherTimer();
		private readonly DispatcherTimer tmrAutoShot = new DispatcherTimer();
		private readonly DispatcherTimer tmrMotion = new DispatcherTimer();

		/// <summary>
		/// Stops its timer first, so stage 2 runs once. It boots scripting and then starts the
		/// plugins, and tells the welcome page the system has started. Each command-line argument
		/// is loaded without GUI interaction, and the 3D view is brought forward when there were
		/// any arguments. Finally it logs the seconds since process start.
		/// </summary>
		public void OnInitStage2Event(object sender, EventArgs e)
		{
			tmrInitStage2.Stop();
			Logger.Info("Init stage 2... ##start");
			StartScriptingRuntime();
			Logger.Info("Starting plugins... ##start");
			TheImporter.StartAll(TheStorage);
			Logger.Info("Starting plugins... ##done");

			try
			{
				welcomeBrowser.InvokeScript("system_started", new object[] { });
			}catch {}
			// EXECUTE COMMAND LINE ARGS if specified
			if (Application.Current != null)
			{
				// The arguments are read from the application's "command_line_args" property, an
				// array of strings.
				MainWindow.CommandLineArgs = (string[])Application.Current.Properties["command_line_args"];
				if (MainWindow.CommandLineArgs != null && MainWindow.CommandLineArgs.Length > 0)
				{
					Logger.Info("Processing command line args");
					int loaded = 0;
					for (int n = 0; n < MainWindow.CommandLineArgs.Length; n++)
					{
						var arg = MainWindow.CommandLineArgs[n];
						Logger.Info("Processing arg {0}", arg);
						if (LoadData(arg, false, "command_line"))
							loaded++;
					}
					if (loaded > 0)
					{
						Logger.Info("Loaded data from {0} files of {1}. Ready.", loaded, MainWindow.CommandLineArgs.Length);
					}
					MakeMainViewVisible();
				}
			}
			Logger.Info("Init stage 2 complete... ##done");
			Logger.Eventry("start", "value", ProgramRunningTime().TotalSeconds.ToString());
		}

		private void buttonCloseInfo_Click(object sender, RoutedEventArgs e)
		{
			stackPanelInfo.Visibility = Visibility.Hidden;
		}

		private void stackPanelInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			stackPanelInfo.Visibility = Visibility.Hidden;
		}

		private void SwitchToPrevCamera_OnClick(object sender, RoutedEventArgs e)
		{
			KeyboardAction.PreviousCamera();
		}

		private void SwitchToNextCamera_OnClick(object sender, RoutedEventArgs e)
		{
			KeyboardAction.NextCamera();
		}

		private void QuickSwitch_OnClick(object sender, RoutedEventArgs e)
		{
			KeyboardAction.QuickSwitchCamera();
		}

		/// <summary>
		/// Each timer row's buttons share this handler. The row's DataContext gives the timer, and
		/// the button's Name picks the action; any other name does nothing. Faster halves TReal and
		/// Slower doubles it, so TReal 1 becomes 0.5, and then 1 again.
		/// </summary>
		private void btnTimer_OnClick(object sender, RoutedEventArgs e)
		{
			var element = sender as FrameworkElement;
			if (element == null)
			{
				Logger.Debug("WARNING: sender is not FrameworkElement");
				return;
			}
			var timer = element.DataContext as ITimerWithMetaData;
			if (timer == null)
			{
				Logger.Debug("WARNING: no Timer found");
				return;
			}
			switch (element.Name)
			{
				case "btnPlay":
					timer.Play();
					return;
				case "btnPause":
					timer.Pause();
					return;
				case "btnStop":
					timer.Stop();
					return;
				case "btnStepBack":
					timer.StepBack();
					return;
				case "btnStepForward":
					timer.StepForward();
					return;
				case "btnFaster":
					timer.TReal /= 2;
					return;
				case "btnSlower":
					timer.TReal *= 2;
					return;
				case "btnStart":
					timer.TCurrent = timer.TMin;
					return;
				case "btnFinish":
					timer.TCurrent = timer.TMax;
					return;
				case "btnReset":
					timer.Reset();
					return;
			}
		}

		/// <summary>
		/// Builds an HTML form with one row per prompt and shows it in a modal window. OK returns
		/// one string per prompt; cancel returns null and leaves the cache unchanged.
		/// </summary>
		public string[] InputBox(string[] prompts, string[] defaults, string[] dropdown_choiceslist, string title="Please select...", string help_content = "")
		{
			int n = prompts.Length;
			var result = new string[n];
			var wnd = new CustomWindow();
            wnd.Owner = this;
			wnd.Title = title;

			// if identical InputBox was called in the past, attempt to restore the results
			string reskey = string.Join("-",prompts) + string.Join("-",defaults) + title;
			var res = (string[])Storage.Instance.CacheRead(reskey);
			if (res != null)
				defaults = res;

			string tohtml = "<body>";
			tohtml += "<table>\n";
			for (int i = 0; i < n; i++)
			{
				tohtml += "<tr><td>" + prompts[i] + "<td>\n";
				var curr_def = defaults.Length > i ? defaults[i] : "";
				// attempt dropdown list
				if (dropdown_choiceslist.Length > i && dropdown_choiceslist[i].Length > 0)
				{
					var box = dropdown_choiceslist[i];
					// Choices such as "a|b|c" make a list box with size='3'. With more than 8
					// choices the size attribute is left out, so a drop-down is shown. The item
					// equal to the default is preselected.
					var items = dropdown_choiceslist[i].Split(new char[] {'|'});
					var size_option = items.Length > 8 ? "" : "size='" + items.Length + "'";
					tohtml += "<select id='inp"+i+"'"+size_option+">\n";
					for (int l = 0; l < items.Length; l++)
						tohtml += "  <option " + (items[l] == curr_def ? "selected" : "") + ">" + items[l] + "</option>\n";
					tohtml += "</select>\n";
				}
				else
				{
					tohtml += "<input id='inp" + i + "' type='text' value='" + curr_def + "'/>\n";
				}
				tohtml += "</td></tr>\n";
			}
			tohtml += "</table><br/>";
			tohtml += help_content;
			tohtml += "</body>";
			wnd.SetHtml(tohtml);
			var dialogResult = wnd.ShowDialog();
			if (dialogResult ?? false)
			{
				for (int i = 0; i < n; i++)
				{
					// Values are read back by the same "inp" + index ids used when building the
					// form.
					if (dropdown_choiceslist.Length > i && dropdown_choiceslist[i].Length > 0)
						result[i] = (string)wnd.GetSelectValue("inp"+i);
					else
						result[i] = (string)wnd.GetInputValue("inp" + i);
				}
                // write InputBox variables into cache
                Storage.Instance.CacheWrite(reskey, result);
				return result;
			}
			return null;
		}

		private void mnAllowEventsSending_Checked(object sender, RoutedEventArgs e)
		{
			Config.AllowEventSending = true;
		}

		private void mnAllowEventsSending_Unchecked(object sender, RoutedEventArgs e)
		{
			Config.AllowEventSending = false;
		}

		/// <summary>
		/// Menu clicks bubble up here, so the header of every clicked menu item is logged as an
		/// event.
		/// </summary>
		private void mainMenu_Click(object sender, RoutedEventArgs e)
		{
			var source = e.Source as MenuItem;
			if (source != null)
				Logger.Eventry("menu_click", "header", source.Header.ToString());
		}

		/// <summary>
		/// The header picks the target size and 1024x768 is the default. Window chrome changes how
		/// much room the viewport gets, so the floating window size is corrected up to 11 times by
		/// the shortfall. For 800x600, if the viewport comes out 784x561, the next request is
		/// 816x639.
		/// </summary>
		private void MenuSetWindowSizeClick(object sender, RoutedEventArgs e)
		{
			MenuItem source = e.Source as MenuItem;
			string title = source.Header.ToString();

			int desired_width = 1024;
			int desired_height = 768;
				if (title.IndexOf("800x600")>=0)
				{
					desired_width = 800;
					desired_height = 600;
				}
			if (title.IndexOf("640x480")>=0)
			{
				desired_width = 640;
				desired_height = 480;
				}
			if (title.IndexOf("1280x720")>=0)
			{
				desired_width = 1280;
				desired_height = 720;
						}

			int targetWidth = desired_width;
			int targetHeight = desired_height;

			// iterative optimizer to catch desired window size
			for (int i = 0; i <= 10; i++)
			{
				viewportPane.ShowAsDocument();
				viewportPane.FloatingWindowSize = new Size(desired_width, desired_height);
				viewportPane.ShowAsFloatingWindow(true);
				var actual_width = (int) viewPort3D.ActualWidth;
				var actual_height = (int) viewPort3D.ActualHeight;
				Logger.Info("Actual size = {0} x {1}", actual_width, actual_height);
				if (actual_width == targetWidth && actual_height == targetHeight)
				{
					return;
				}
				desired_width = desired_width + (targetWidth - actual_width);
				desired_height = desired_height + (targetHeight - actual_height);
				Logger.Info("Adjusting window to {0} x {1}", desired_width, desired_height);
			}
		}
	}
}
