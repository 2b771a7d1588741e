/*
 * Declares a plain Exception subclass whose three constructors pass any message and inner
 * exception straight to the base class.
 */
namespace OperaServiceLibrary.PosiTouch
{
    using System;

    public class PosiTouchException : Exception
    {
        public PosiTouchException(string message)
            : base(message)
        {
        }

        public PosiTouchException(string message, Exception innerExeption)
            : base(message, innerExeption)
        {
        }

        public PosiTouchException()
        { }
    }
}
