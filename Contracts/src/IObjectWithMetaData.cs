using System.ComponentModel;

namespace Contracts
{
    /// <summary>
    /// Объект с набором метаданных
    /// </summary>
    public interface IObjectWithMetaData:INotifyPropertyChanged
    {
        /// <summary>
        /// Заголовок объекта
        /// </summary>
        string Title { get; set; }

        /// <summary>
        /// Видимость объекта
        /// </summary>
        bool Visible { get; set; }

        /// <summary>
        /// Имя объекта, уникально определяет его в обозримом контексте
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Redeclared with new, so an implementation has to provide this event for this interface
        /// too.
        /// </summary>
        new event PropertyChangedEventHandler PropertyChanged;
    }
}
