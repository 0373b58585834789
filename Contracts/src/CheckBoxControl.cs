/*
 * Binds a bool value to a WPF check box, with a MEF-exported factory that creates a new
 * CheckBoxControl per request. User changes flow from IsChecked into Value, RefreshControl pushes
 * Value back into the box, and the box's content serves as the Title.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace Contracts
{
    [Export(typeof(IUIControlFactory))]
    public class CheckBoxControlFactory : IUIControlFactory
    {
        public Type ControlledType
        {
            get { return typeof(bool); }
        }

        public UIControl NewControl
        {
            get { return new CheckBoxControl(); }
        }
    }
    
    public class CheckBoxControl : UIControl
    {
        private readonly CheckBox _checkBox;

        public CheckBoxControl()
        {
            _checkBox = new CheckBox();
            // Checked and Unchecked share one handler, so either transition copies IsChecked into
            // Value.
            _checkBox.Checked += OnCheckedChanged;
            _checkBox.Unchecked += OnCheckedChanged;
            TitlePosition = TitlePositionEnum.InsideLeft;
        }

        private void OnCheckedChanged(object sender, RoutedEventArgs e)
        {
            Value = _checkBox.IsChecked;
        }

        public override Type ControlledType
        {
            get { return typeof (bool); }
        }

        public override FrameworkElement Control
        {
            get { return _checkBox;  }
        }

        public override void RefreshControl()
        {
            var val = (bool?) Value;
            // Comparing first means an unchanged value does not set IsChecked and raise Checked or
            // Unchecked again.
            if (_checkBox.IsChecked != val)
                _checkBox.IsChecked = val;
        }

        public override string Title
        {
            get { return (string)_checkBox.Content; }
            set { _checkBox.Content = value; }
        }
    }
}
