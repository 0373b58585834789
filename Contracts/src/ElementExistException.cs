/*
 * A bare exception, named as the one thrown under AddModeIfExists.ThrowException.
 */
using System;

namespace Contracts
{
    public class ElementExistException : Exception
    {
        public ElementExistException() { }
    }
}
