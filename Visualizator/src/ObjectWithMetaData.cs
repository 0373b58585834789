/*
 * Abstract serializable base that keeps a name, title, visibility flag and selection flag, and
 * saves them under short keys through ISerializable. Changes to Title and Visible pass through
 * NotifyPropertyChanged, which may record a history item and then raises PropertyChanged.
 * SetProperty lets callers set these properties by name string, and it goes through the same
 * setters, so history and events still fire. Subclasses that extend serialization must keep the
 * keys "n", "t", "v" and "s" the same on both sides.
 */
using System;
using System.ComponentModel;
using Visualizator.History;
using System.Runtime.Serialization;

namespace Visualizator
{
    /// <summary>
    /// Базовый класс для объектов с дополнительной мета информацией.
    /// + базовый класс для свойст изменения и нотификации об изменении
    /// всех объектов в проекте.
    /// </summary>
    [Serializable]
    public abstract class ObjectWithMetaData : Contracts.IObjectWithMetaData, INotifyPropertyChanged, ISerializable
    {
        #region ISERIALIZABLE
        public const string VISIBLE_PROPERTY = "Visible";
        public const string TITLE_PROPERTY = "Title";

        /// <summary>
        /// Reads the same four keys that GetObjectData writes, so renaming a key on only one side
        /// breaks loading of saved objects.
        /// </summary>
        protected ObjectWithMetaData(SerializationInfo info, StreamingContext context)
        {
            _name = info.GetString("n");
            _title = info.GetString("t");
            _visible = info.GetBoolean("v");
            this.Selected = info.GetBoolean("s");
        }

        protected ObjectWithMetaData()
        {
        }

        /// <summary>
        /// Virtual so that subclasses can add their own values; an override should call this base
        /// method so the four base fields are still stored.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("n", _name);
            info.AddValue("t", _title);
            info.AddValue("v", _visible);
            info.AddValue("s", this.Selected);
        }

        #endregion

        #region ATTRIBUTES

        protected string _name;
        protected bool _visible;
        protected string _title;
        public bool Selected { get; set; }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                var oldValue = _title;
                // Assigning an equal value returns here, so setting Title from "A" to "A" creates
                // no history item and raises no event.
                if (_title == value)
                    return;
                _title = value;
                NotifyPropertyChanged(TITLE_PROPERTY, oldValue, value);
            }
        }

        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                var oldValue = _visible;
                if (_visible == value)
                    return;
                _visible = value;
                NotifyPropertyChanged(VISIBLE_PROPERTY, oldValue, value);
            }
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Оповещает о измении атрибута контейнера, для отслеживания изменений на форме.
        /// </summary>
        /// <param name="propertyName">Имя атрибута</param>
        /// <param name="oldValue">Старое значение</param>
        /// <param name="value">Новое значение</param>
        /// <param name="check">Проводить ссравнение значений или нет</param>
        protected void NotifyPropertyChanged(string propertyName, object oldValue, object value, bool check = true)
        {
            // When check is true, equal values stop here. A null oldValue always goes on, even if
            // the new value is also null. Passing check as false forces the change to be recorded.
            if (check && oldValue != null && oldValue.Equals(value))
                return;
            Visualizator.History.PropertyChangedHistoryItem hi = new Visualizator.History.PropertyChangedHistoryItem(this, propertyName, oldValue, value);
            // The history item is added only when ObjectFromStorage is true; otherwise only the
            // event is raised.
            if (hi.ObjectFromStorage)
                History.HistoryManager.Instance.Add(hi, true);
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged without creating a history item.
        /// </summary>
        public void JustCallPropertyChangedEvents(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
        #region PROPERTIES

        public string Name
        {
            get
            {
                return _name;
            }
            // Setting Name raises no event and adds no history item.
            protected set
            {
                _name = value;
            }
        }

        #endregion

        /// <summary>
        /// Устанавливает параметер у объекта.
        /// </summary>
        public virtual void SetProperty(string propertyName, object value)
        {
            // A value of the wrong type, such as a string for Visible, throws
            // InvalidCastException. Any other property name is ignored here.
            if (propertyName == VISIBLE_PROPERTY)
                this.Visible = (bool)value;
            if (propertyName == TITLE_PROPERTY)
                this.Title = (string)value;
        }
    }
}
