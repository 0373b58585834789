/*
 * Offers a drop-down colour picker for Color values, exported through MEF by a factory that
 * creates a new ColorControl each time. A colour picked by the user is written to Value, and
 * RefreshControl copies Value back into the picker.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;
using DropDownCustomColorPicker;

namespace Contracts
{
    [Export(typeof(IUIControlFactory))]
    public class ColorControlFactory : IUIControlFactory
    {
        public Type ControlledType
        {
            get { return typeof (Color); }
        }

        public UIControl NewControl
        {
            get { return new ColorControl(); }
        }
    }

    public class ColorControl : UIControl
    {
        private readonly CustomColorPicker _colorPicker;

        public ColorControl()
        {
            _colorPicker = new CustomColorPicker();
            _colorPicker.SelectedColorChanged += OnColorChanged;
            TitlePosition = TitlePositionEnum.Top;
        }

        void OnColorChanged(Color color)
        {
            Value = color;
        }

        public override Type ControlledType
        {
            get { return typeof (Color); }
        }

        public override FrameworkElement Control
        {
            get { return _colorPicker; }
        }

        public override void RefreshControl()
        {
            // A null Value leaves the picker's colour as it is. Otherwise Value must hold a boxed
            // Color, or the cast fails.
            if (Value != null)
            {
                // The handler is detached while SelectedColor is set, so the refresh does not echo
                // the same colour back into Value.
                _colorPicker.SelectedColorChanged -= OnColorChanged;
                _colorPicker.SelectedColor = (Color) Value;
                _colorPicker.SelectedColorChanged += OnColorChanged;
            }
        }
    }
}
