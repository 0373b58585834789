/*
 * Presents a bool value as a push button, with a MEF-exported factory that reports bool as its
 * type and creates a new ButtonControl on each request. Each click flips the stored Value, and the
 * button's content serves as the Title.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace Contracts
{
    [Export(typeof(IUIControlFactory))]
    public class ButtonControlFactory : IUIControlFactory
    {
        public Type ControlledType
        {
            get { return typeof(bool); }
        }

        public UIControl NewControl
        {
            get { return new ButtonControl(); }
        }
    }

    public class ButtonControl : UIControl
    {
        private readonly Button _button;

        public ButtonControl()
        {
            _button = new Button();
            _button.Click += OnClicked;
            TitlePosition = TitlePositionEnum.InsideLeft;
        }

        /// <summary>
        /// Toggles the value. A null or false Value becomes true, and a true Value becomes false.
        /// </summary>
        private void OnClicked(object sender, RoutedEventArgs e)
        {
            var value = (bool?) Value;
            Value = value.HasValue ? !value.Value : true;
        }

        public override Type ControlledType
        {
            get { return typeof(bool); }
        }

        public override FrameworkElement Control
        {
            get { return _button; }
        }

        /// <summary>
        /// Left empty because a button shows no state, so nothing in Value needs copying back to
        /// it.
        /// </summary>
        public override void RefreshControl()
        {
        }

        public override string Title
        {
            get { return (string)_button.Content; }
            set { _button.Content = value; }
        }
    }
}
