/*
 * A WPF element paired with caption text and whether that text sits on top.
 */
using System.Windows;

namespace Contracts
{
    public interface IUIElementWithMetaData
    {
        FrameworkElement Element { get; }
        bool IsTextOnTop { get; }
        string Text { get; set; }
    }
}
