/*
 * Pairs a framework element with caption text and a flag telling whether the text sits above it;
 * element and flag are set only by the constructor, while Text stays writable.
 */
using System.Windows;

namespace Visualizator
{
    internal class UIElementWithMetaData : Contracts.IUIElementWithMetaData
    {
        #region Constructors

        public UIElementWithMetaData(FrameworkElement element, string text = "", bool isTextOnTop = false)
        {
            Text = text;
            Element = element;
            IsTextOnTop = isTextOnTop;
        }

        #endregion

        #region Implementation of IUIElementWithMetaData

        public FrameworkElement Element { get; private set; }
        public bool IsTextOnTop { get; private set; }

        public string Text { get; set; }
        #endregion
    }
}
