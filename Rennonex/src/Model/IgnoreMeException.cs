/*
 * Exception type with no message or data, only a parameterless constructor.
 */
using System;

namespace Rennonex.Model
{
    public class IgnoreMeException : ApplicationException
    {
        public IgnoreMeException() { }
    }
}
