/*
 * Shows a Range value as a WPF slider, with a MEF-exported factory that builds a new SliderControl
 * on request. Range holds the position along with its minimum and maximum, so both directions copy
 * all three between Value and the slider.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace Contracts
{
    [Export(typeof(IUIControlFactory))]
    public class SliderControlFactory : IUIControlFactory
    {
        public Type ControlledType
        {
            get { return typeof(Range); }
        }

        public UIControl NewControl
        {
            get { return new SliderControl(); }
        }
    }
    
    public class SliderControl : UIControl
    {
        private readonly Slider _slider;

        public SliderControl()
        {
            _slider = new Slider();
            _slider.ValueChanged += OnValueChanged;
            TitlePosition = TitlePositionEnum.Left;
        }


        private void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Rebuilds a whole Range from the slider. For example, position 3 on a 0 to 10 slider
            // gives Range(3, 0, 10).
            Value = new Range(_slider.Value, _slider.Minimum, _slider.Maximum);
        }

        public override Type ControlledType
        {
            get { return typeof (Range); }
        }

        public override FrameworkElement Control
        {
            get { return _slider;  }
        }

        public override void RefreshControl()
        {
            var val = Value;
            if (val == null)
                return;
            var range = (Range) val;

            // Detached during the update so that changing the bounds, which can shift the slider's
            // position, does not write partial state back into Value.
            _slider.ValueChanged -= OnValueChanged;
            _slider.Minimum = range.Min;
            _slider.Maximum = range.Max;
            // A Range with no position keeps the slider's current value, which WPF holds within
            // the new bounds.
            if (range.Value != null)
                _slider.Value = range.Value.Value;
            _slider.ValueChanged += OnValueChanged;
        }
    }
}
