/*
 * Exception type carrying a message and optionally an inner cause; both constructors only pass
 * these on to Exception.
 */
using System;


namespace CloudantService.Domain.Exceptions
{
    public class ControllerException : Exception
    {
        public ControllerException(string message)
            : base(message)
        {
        }

        public ControllerException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
