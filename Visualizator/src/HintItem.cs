/*
 * Builds the hint list of mouse and keyboard bindings and marks which ones match the Control and
 * Shift keys currently held. RefreshActionList copies the bindings from a Config on a background
 * worker. It drops mouse bindings mapped to None, sorts mouse events by modifier group and
 * keyboard bindings by modifiers then key, and hands the result to the shared static collection
 * exposed through HintItems. Display texts come from Utils.GetUIString when first read and are
 * cached in static dictionaries. Those caches are emptied whenever Config raises
 * onLanguageChanged, so the next read fetches text in the new language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.ComponentModel.Composition;
using System.Linq;

namespace Visualizator
{
    internal class HintItem
    {
        /// <summary>
        /// These four groups drive both the active flag and the sort order in MouseEventComparator;
        /// a configured mouse event missing from all of them makes the comparator's dictionary
        /// lookup throw KeyNotFoundException.
        /// </summary>
        private static readonly List<TransformationController.MouseEvent> ControlEvents = new List<TransformationController.MouseEvent>
        {
            TransformationController.MouseEvent.ControlLeftButton,
            TransformationController.MouseEvent.ControlMiddleButton,
            TransformationController.MouseEvent.ControlRightButton
        };
        private static readonly List<TransformationController.MouseEvent> ControlShiftEvents = new List<TransformationController.MouseEvent>
        {
            TransformationController.MouseEvent.ControlShiftLeftButton,
            TransformationController.MouseEvent.ControlShiftMiddleButton,
            TransformationController.MouseEvent.ControlShiftRightButton
        };
        private static readonly List<TransformationController.MouseEvent> ShiftEvents = new List<TransformationController.MouseEvent>
        {
            TransformationController.MouseEvent.ShiftLeftButton,
            TransformationController.MouseEvent.ShiftMiddleButton,
            TransformationController.MouseEvent.ShiftRightButton
        };
        private static readonly List<TransformationController.MouseEvent> OtherEvents = new List<TransformationController.MouseEvent>
        {
            TransformationController.MouseEvent.LeftButton,
            TransformationController.MouseEvent.LeftDoubleClick,
            TransformationController.MouseEvent.MiddleButton,
            TransformationController.MouseEvent.MiddleDoubleClick,
            TransformationController.MouseEvent.RightButton,
            TransformationController.MouseEvent.RightDoubleClick,
            TransformationController.MouseEvent.Wheel,
        };

        /// <summary>
        /// Caches keyed by the raw event or action string, shared by all items and filled lazily by
        /// EventName and ActionName.
        /// </summary>
        private static readonly Dictionary<string, string> EventNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> ActionNames = new Dictionary<string, string>();

        private readonly string _event;
        private readonly string _action;

        /// <summary>
        /// A single collection shared by every caller; each refresh writes its new items into it
        /// rather than creating a new collection.
        /// </summary>
        private static readonly RangeObservableCollection<HintItem> hintItems = new RangeObservableCollection<HintItem>();

        static HintItem()
        {
            // Only the caches are cleared; existing items keep their strings and re-resolve them
            // on their next read.
            Config.onLanguageChanged += (x) => 
            { 
                EventNames.Clear(); 
                ActionNames.Clear(); 
            };
        }

        /// <summary>
        /// The flags describe the held modifiers: with control true and shift false, only
        /// ControlLeftButton, ControlMiddleButton, ControlRightButton and keyboard bindings whose
        /// Modifiers equal Control come out active.
        /// </summary>
        public static void RefreshActionList(Config config, bool control = false, bool shift = false)
        {

            BackgroundWorker worker = new BackgroundWorker();

            // Filled inside DoWork through the captured variable, so it is only complete once the
            // worker has run.
            var items = new List<HintItem>();

            worker.DoWork += delegate(object sender, DoWorkEventArgs args)
            {
                // Sorting a copy leaves the order of config.Mouse.Keys untouched.
                List<TransformationController.MouseEvent> keys =
                    new List<TransformationController.MouseEvent>(config.Mouse.Keys);
                keys.Sort(new MouseEventComparator());

                items = keys.Where(
                    delegate(TransformationController.MouseEvent key)
                    {
                        return config.Mouse[key] != Config.MouseAction.None;
                    })
                    .Select(key => new
                    {
                        key,
                        active = control && !shift && ControlEvents.Contains(key) ||
                                 shift && !control && ShiftEvents.Contains(key) ||
                                 control && shift && ControlShiftEvents.Contains(key) ||
                                 !shift && !control && OtherEvents.Contains(key),
                    })
                    .Select(h => new HintItem(h.key.ToString(), config.Mouse[h.key].ToString(), h.active))
                    .ToList();

                // Keyboard bindings are not filtered and are appended after all mouse items.
                List<KeyBinding> sortedKeys = new List<KeyBinding>(config.Keyboard);
                sortedKeys.Sort(new KeyboardEventComparator());

                items.AddRange(sortedKeys
                            .Select(key => new
                            {
                                key,
                                active = control && !shift && key.Modifiers == ModifierKeys.Control ||
                                shift && !control && key.Modifiers == ModifierKeys.Shift ||
                                control && shift && key.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) ||
                                !shift && !control && key.Modifiers == ModifierKeys.None,
                            })
                            .Select(m => new HintItem(m.key.GestureString, m.key.Action.ToString(), m.active)));

                hintItems.UpdateRange(items);
            };

            // Runs after DoWork finishes; for a worker started from a UI thread, BackgroundWorker
            // raises this event back on that thread.
            worker.RunWorkerCompleted += delegate 
            {
                hintItems.AddRange(null, true);
            };

            worker.RunWorkerAsync();
        }

        public static System.Collections.ObjectModel.Collection<HintItem> HintItems
        {
            get { return hintItems; }
        }

        public HintItem(string @event, string action, bool active)
        {
            _event = @event;
            _action = action;
            Active = active;
        }

        /// <summary>
        /// On the first read the key "event" plus the raw string is looked up, e.g. "LeftButton"
        /// becomes "eventLeftButton". If the lookup throws, the raw string itself is cached and
        /// returned.
        /// </summary>
        public string EventName
        {
            get 
            {
                try
                {

                    return EventNames.ContainsKey(_event)
                               ? EventNames[_event]
                               : (EventNames[_event] = Utils.GetUIString("event" + _event));
                }
                catch (Exception)
                {
                    return EventNames[_event] = _event;
                }
            }
        }

        /// <summary>
        /// Unlike EventName this has no fallback, so an exception from the lookup reaches the
        /// caller and nothing is cached.
        /// </summary>
        public string ActionName
        {
            get
            {
                return ActionNames.ContainsKey(_action)
                           ? ActionNames[_action]
                           : (ActionNames[_action] = Utils.GetUIString("action" + _action));
            }
        }

        public bool Active
        {
            get;
            private set;
        }


        /// <summary>
        /// Orders mouse events by the ranks built below: the seven plain events get 0 to 6, the
        /// Control group 7 to 9, the Shift group 10 to 12 and Control+Shift 13 to 15.
        /// </summary>
        class MouseEventComparator : IComparer<TransformationController.MouseEvent>
        {
            private static readonly Dictionary<TransformationController.MouseEvent, int> _orderDictionary = new Dictionary<TransformationController.MouseEvent, int>();

            static MouseEventComparator()
            {
                int order = 0;
                foreach (TransformationController.MouseEvent @event in OtherEvents)
                {
                    _orderDictionary.Add(@event, order++);
                }
                foreach (TransformationController.MouseEvent @event in ControlEvents)
                {
                    _orderDictionary.Add(@event, order++);
                }
                foreach (TransformationController.MouseEvent @event in ShiftEvents)
                {
                    _orderDictionary.Add(@event, order++);
                }
                foreach (TransformationController.MouseEvent @event in ControlShiftEvents)
                {
                    _orderDictionary.Add(@event, order++);
                }
            }

            public int Compare(TransformationController.MouseEvent x, TransformationController.MouseEvent y)
            {
                return _orderDictionary[x].CompareTo(_orderDictionary[y]);
            }
        }

        class KeyboardEventComparator : IComparer<KeyBinding>
        {

            /// <summary>
            /// Compares the numeric ModifierKeys values first (None 0, Control 2, Shift 4,
            /// Control|Shift 6), so unmodified bindings come first, and only then the Key value.
            /// </summary>
            public int Compare(KeyBinding x, KeyBinding y)
            {
                int result = x.Modifiers.CompareTo(y.Modifiers);

                if (result == 0)
                {
                    return x.Key.CompareTo(y.Key);
                }

                return result;
            }
        }
    }
}
