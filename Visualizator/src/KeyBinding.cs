/*
 * Holds one hotkey: a key plus modifiers mapped to a parameterless callback, stored by
 * XmlSerializer as the HotKey, Action and AcceleratedByShift attributes. On load, the
 * GestureString setter parses the text into Key and Modifiers. The Action setter then finds a
 * public static method of that name on KeyboardAction and binds it as Callback. The code-side
 * constructor takes the callback directly and records its method name so the binding can be
 * written back.
 */
using System;
using System.Windows.Input;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Reflection;

namespace Visualizator
{
    public class KeyBinding
    {
        public delegate void OnEvent();

        /// <summary>
        /// XmlSerializer needs a parameterless constructor.
        /// </summary>
        public KeyBinding() { }

        public KeyBinding(OnEvent callback, Key key, ModifierKeys modifiers= ModifierKeys.None)
        {
            Callback = callback;
            // This goes through the Action setter, which looks the name up on KeyboardAction. If
            // no such method exists, it logs a warning and Callback keeps the delegate passed in.
            Action = callback.Method.Name;
            Key = key;
            Modifiers = modifiers;
        }
        
        [XmlAttribute("HotKey")]
        public string GestureString 
        {
            get {
                try
                {
                    // KeyGesture throws for keys that cannot form a gesture alone, such as a
                    // letter with no modifier. Those fall back to the plain key name, so Key.A
                    // gives "A".
                    return (String)(new KeyGestureConverter()).ConvertTo(new KeyGesture(Key, Modifiers), typeof(string));
                } catch(System.Exception)
                {
                    return (String)(new KeyConverter()).ConvertTo(Key, typeof(string));
                }
            }
            set {
            	try
                {
                    // "Ctrl+S" gives Key.S and ModifierKeys.Control. Text that is not a gesture is
                    // parsed as a bare key and leaves Modifiers unchanged, while an unknown key
                    // name throws out of the setter.
                    var gesture = (KeyGesture) (new KeyGestureConverter()).ConvertFrom(value);
                    Key = gesture.Key;
                    Modifiers = gesture.Modifiers;
                } catch(System.Exception)
                {
                	//do not ignore invalid keys!
                    Key = (Key) (new KeyConverter()).ConvertFrom(value);
                }
            }
        }

        [XmlIgnore]
        public ModifierKeys Modifiers { get; private set; }
        
        [XmlIgnore]
        public Key Key { get; private set; }

        [XmlIgnore]
        private string  _action;
        [XmlAttribute]
        public String Action 
        {
            get{
                return _action;
            }
            set {
                _action = value as String;
            	var type = typeof(KeyboardAction);
                var func = type.GetMethod(_action);
                if(func == null)
                {
                	Logger.Info( "WARNING: No method '"+_action+"' found" );
                	return;
                }
                // The two-argument CreateDelegate binds only static methods, so the method must be
                // static and take no parameters.
                Callback = (OnEvent) Delegate.CreateDelegate(typeof(OnEvent), func);
            }
        }
        
        [XmlIgnore]
        public OnEvent Callback { get; private set; }


        [XmlAttribute("AcceleratedByShift")]
        [DefaultValue(false)]
        public bool AcceleratedByShift = false;
    }
}
