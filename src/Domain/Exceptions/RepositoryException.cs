/*
 * Exception type that UserRepository throws to wrap PostgreSQL errors; its constructors forward
 * the message and an optional inner exception to Exception.
 */
using System;


namespace CloudantService.Domain.Exceptions
{
    public class RepositoryException : Exception
    {
        public RepositoryException(string message)
            : base(message)
        {
        }

        public RepositoryException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
