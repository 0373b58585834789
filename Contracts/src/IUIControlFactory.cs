using System;

namespace Contracts
{
    public interface IUIControlFactory
    {
        /// <summary>
        /// Type of value handled by the controls this factory creates.
        /// </summary>
        Type ControlledType { get; }

        /// <summary>
        /// Элемент управления, который можно использовать для задания значения св-ва
        /// </summary>
        UIControl NewControl { get; }
    }
}
