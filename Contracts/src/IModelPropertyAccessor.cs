/*
 * Reads and writes a model property by name, with untyped Object values.
 */
using System;

namespace Contracts
{
    public interface IModelPropertyAccessor
    {
        void SetProperty(string propertyName, Object value);
        Object GetProperty(string propertyName);
    }
}
