/*
 * Holds the user settings (background color, step sizes, key and mouse bindings, server URLs,
 * locale) in a form XmlSerializer can write, and supplies a built-in default set. Locale is not
 * stored per instance: it reads and writes the shared WPFLocalizeExtension culture and raises a
 * static event on each change. Color and CultureInfo are hidden from the serializer and carried by
 * string surrogate properties. SetControllerMouseConfig converts the mouse table into one
 * TransformationController's own mapping, and SaveToFile writes the object out as XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using WPFLocalizeExtension.Engine;

namespace Visualizator
{
    public class Config
    {
        public delegate void LanguageChanged(CultureInfo cultureInfo);

        /// <summary>
        /// Actions a mouse gesture can be bound to; ConfigToTransformationController, an extension
        /// method on this enum, turns each into a controller action plus the controller type that
        /// handles it.
        /// </summary>
        public enum MouseAction
        {
            None,
            MoveSceneParallel,
            MoveScenePerpendicular,
            RotateScene,
            ZoomScene,
            ZoomXScene,
            ZoomYScene,
            ZoomZScene,
            MoveLightParallel,
            MoveLightPerpendicular,
            RotateLight,
            HitScene
        }

        /// <summary>
        /// Color is carried in XML as text by XmlBackgroundColor, under the element name
        /// BackgroundColor.
        /// </summary>
        [XmlIgnore]
        public Color BackgroundColor;
        public double CameraMoveStep;
        public double CameraRotateStep;
        public double SceneMoveStep;
        public List<KeyBinding> Keyboard;
        /// <summary>
        /// Plain Dictionary cannot be written by XmlSerializer, so the mouse table uses
        /// SerializableDictionary.
        /// </summary>
        public SerializableDictionary<TransformationController.MouseEvent, MouseAction> Mouse;
        public string PublishServerUrl;
        public string EventServerUrl;
        public bool AllowEventSending;

        /// <summary>
        /// Static, so any Config instance that changes the locale notifies every subscriber.
        /// </summary>
        public static event LanguageChanged onLanguageChanged;

        public Config()
        {
            Mouse = new SerializableDictionary<TransformationController.MouseEvent, MouseAction>();
            Keyboard = new List<KeyBinding>();
            BackgroundColor = Color.FromRgb(215, 255, 255);
            PublishServerUrl = @"http://publish.example:4567";
            EventServerUrl = @"http://events.example:5000";
            AllowEventSending = true;

            // Because XmlSerializer calls this constructor, loading a file first switches the
            // global culture to the current UI culture and raises onLanguageChanged, then
            // LocaleString from the file switches it again.
            Locale = CultureInfo.CurrentUICulture;

            CameraMoveStep = 0.005;
            CameraRotateStep = 0.012;
            SceneMoveStep = 0.005;
        }

        [XmlIgnore]
        public CultureInfo Locale
        {
            // Getter and setter both go to the shared LocalizeDictionary culture, so all Config
            // instances report the same locale.
            get { return LocalizeDictionary.Instance.Culture; }
            set {
                LocalizeDictionary.Instance.Culture = value;
                if (null != onLanguageChanged) {
                    onLanguageChanged(LocalizeDictionary.Instance.Culture);
                }
            }
        }

        /// <summary>
        /// Stores the culture by name, e.g. "ru-RU"; GetCultureInfo throws for a name it does not
        /// know, which makes deserialization fail.
        /// </summary>
        [XmlElement("Locale")]
        public string LocaleString
        {
            get { return LocalizeDictionary.Instance.Culture.Name; }
            set {
                LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo(value);
                if (null != onLanguageChanged) {
                    onLanguageChanged(LocalizeDictionary.Instance.Culture);
                }
            }
        }

        [XmlElement("BackgroundColor")]
        public string XmlBackgroundColor
        {
            get { return SerializeHelper.SerializeColor(BackgroundColor); }
            set { BackgroundColor = SerializeHelper.DeserializeColor(value); }
        }

        public static Config DefaultConfig
        {
            get { return _defaultConfig; }
        }

		/// <summary>
		/// Built once at type initialization. Setting LocaleString here changes the global UI
		/// culture as a side effect: "ru-RU" on Russian systems, "en" otherwise. Shift accelerates
		/// the movement and rotation keys, while Control reuses Q, W and E for switching cameras.
		/// </summary>
		private static readonly Config _defaultConfig = new Config
		{
			Mouse = new SerializableDictionary<TransformationController.MouseEvent, MouseAction>
			{
				{ TransformationController.MouseEvent.LeftButton, MouseAction.RotateScene },
				{ TransformationController.MouseEvent.ShiftLeftButton, MouseAction.ZoomScene },
				{ TransformationController.MouseEvent.RightButton, MouseAction.MoveSceneParallel },
				{ TransformationController.MouseEvent.ShiftRightButton, MouseAction.MoveScenePerpendicular },
				{ TransformationController.MouseEvent.LeftDoubleClick, MouseAction.HitScene },
				{ TransformationController.MouseEvent.ControlLeftButton, MouseAction.RotateLight },
				{ TransformationController.MouseEvent.ControlRightButton, MouseAction.MoveLightParallel },
				{ TransformationController.MouseEvent.ControlShiftRightButton, MouseAction.MoveLightPerpendicular },
				{ TransformationController.MouseEvent.ControlShiftLeftButton, MouseAction.ZoomZScene },
				{ TransformationController.MouseEvent.Wheel, MouseAction.ZoomScene },
			},
			LocaleString = (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru") ? "ru-RU" : "en",
			Keyboard = new List<KeyBinding>
			{
				{ new KeyBinding(KeyboardAction.MoveCameraForward, Key.W, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.MoveCameraLeft, Key.A, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.MoveCameraBackward, Key.S, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.MoveCameraRight, Key.D, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.MoveCameraUp, Key.Q, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.MoveCameraDown, Key.E, ModifierKeys.None) { AcceleratedByShift = true } }, 

				{ new KeyBinding(KeyboardAction.RotateCameraUp, Key.I, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.RotateCameraLeft, Key.J, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.RotateCameraDown, Key.K, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.RotateCameraRight, Key.L, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.TiltCameraLeft, Key.U, ModifierKeys.None) { AcceleratedByShift = true } }, 
				{ new KeyBinding(KeyboardAction.TiltCameraRight, Key.O, ModifierKeys.None) { AcceleratedByShift = true } },

				{ new KeyBinding(KeyboardAction.PreviousCamera, Key.Q, ModifierKeys.Control) },
				{ new KeyBinding(KeyboardAction.QuickSwitchCamera, Key.W, ModifierKeys.Control) },
				{ new KeyBinding(KeyboardAction.NextCamera, Key.E, ModifierKeys.Control) },

				{ new KeyBinding(KeyboardAction.CameraMoveStepIncrease, Key.OemPlus, ModifierKeys.Control) },
				{ new KeyBinding(KeyboardAction.CameraMoveStepDecrease, Key.OemMinus, ModifierKeys.Control) },
				{ new KeyBinding(KeyboardAction.CameraRotateStepIncrease, Key.OemPlus, ModifierKeys.Shift) },
				{ new KeyBinding(KeyboardAction.CameraRotateStepDecrease, Key.OemMinus, ModifierKeys.Shift) },
				{ new KeyBinding(KeyboardAction.SceneMoveStepIncrease, Key.OemPlus, ModifierKeys.Control | ModifierKeys.Shift) },
				{ new KeyBinding(KeyboardAction.SceneMoveStepDecrease, Key.OemMinus, ModifierKeys.Control | ModifierKeys.Shift) },
			}
		};

        /// <summary>
        /// Copies into the controller only those bindings whose action converts to this
        /// controller's type; its entries for other events stay as they were.
        /// </summary>
        public void SetControllerMouseConfig(TransformationController transformationController)
        {
            TransformationController.Type controllerType;
            foreach (TransformationController.MouseEvent mouseEvent in Mouse.Keys) {
                // The out parameter reports which controller type the converted action belongs to.
                TransformationController.MouseAction mouseAction = Mouse[mouseEvent].ConfigToTransformationController(out controllerType);
                // For example, if an action converts to a type other than
                // transformationController.ControllerType, its binding is skipped.
                if (controllerType != transformationController.ControllerType) {
                    continue;
                }
                // Indexer assignment replaces an existing entry for the same event rather than
                // throwing.
                transformationController.MouseConfig[mouseEvent] = mouseAction;
            }
        }

        /// <summary>
        /// Creates or overwrites the file with UTF-8 XML of the public fields and XmlElement
        /// properties; XmlIgnore members are written only through their surrogates.
        /// </summary>
        public void SaveToFile(string filename)
        {
            StreamWriter writer = new StreamWriter(filename);
            var xml = new XmlSerializer(typeof(Config));
            xml.Serialize(writer, this);
            writer.Close();
        }
    }
}
