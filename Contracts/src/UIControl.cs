using System;
using System.Windows;

namespace Contracts
{
    /// <summary>
    /// Контейнер для создания конкретных упралениющих элементов
    /// </summary>
    public abstract class UIControl
    {
        /// <summary>
        /// Храненимое значение. Используется для управления доступа к свойству через модель
        /// </summary>
        private object _value;

        /// <summary>
        /// Получить доступ ко всем свойствам модели
        /// </summary>
        private IModelPropertyAccessor _modelPropertyAccessor;
        /// <summary>
        /// Название свойства этой модели, доступного через _modelPropertyAccessor, этот же элемент прдеставляет
        /// </summary>
        private string _propertyName;

        /// <summary>
        /// Type of value this control edits.
        /// </summary>
        public abstract Type ControlledType { get; }
        /// <summary>
        /// WPF element that displays this control.
        /// </summary>
        public abstract FrameworkElement Control { get; }

        private string _title;
        /// <summary>
        /// Where the title is shown relative to the control. The default is no title.
        /// </summary>
        public TitlePositionEnum TitlePosition = TitlePositionEnum.None;
        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        /// <summary>
        /// Called after the model accessor is attached, so the control shows the model's value.
        /// </summary>
        public abstract void RefreshControl();

        /// <summary>
        /// Храненимое значение. Используется для управления доступа к свойству через модель
        /// </summary>
        public object Value 
        {
            get 
            {
                // When the control is bound to a model, every read goes back to the model, and the
                // cached value is overwritten.
                if (_modelPropertyAccessor != null) _value = _modelPropertyAccessor.GetProperty(_propertyName);
                return _value;            
            }       
            set
            {
                // Compares references. Boxed value types are different objects even when the
                // values are equal, so they get written to the model again.
                if (value == _value) return;
                _value = value;
                if (_modelPropertyAccessor != null) _modelPropertyAccessor.SetProperty(_propertyName, value);
            }   
        }

        /// <summary>
        /// modelPropertyAccessor must not be null, because the current value is read from it
        /// straight away.
        /// </summary>
        public void SetModelPropertyAccessor(IModelPropertyAccessor modelPropertyAccessor, string propertyName)
        {
            _modelPropertyAccessor = modelPropertyAccessor;
            _propertyName = propertyName;
            _value = modelPropertyAccessor.GetProperty(propertyName);
            RefreshControl();
        }
    }
}
