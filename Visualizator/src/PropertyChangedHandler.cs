/*
 * Attached to a PropertyChanged event, it refreshes one UI control only when the single property
 * it watches changes.
 */
using System.ComponentModel;
using Contracts;

namespace Visualizator
{
    class PropertyChangedHandler
    {
        private readonly string _property;
        private readonly UIControl _uiControl;

        public PropertyChangedHandler(UIControl uiControl, string property)
        {
            _uiControl = uiControl;
            _property = property;
        }

        public void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The match is exact, so a null or empty name, which by convention means all
            // properties changed, causes no refresh.
            if (_property == e.PropertyName) {
                _uiControl.RefreshControl();
            }
        }
    }
}
