/*
 * A plain exception type whose three constructors pass any message and inner exception straight to
 * Exception.
 */
using System;

namespace Paprika.Importers
{
    public class RecipeLimitException : Exception
    {
        public RecipeLimitException()
        { }

        public RecipeLimitException(string message)
            : base(message)
        { }

        /// <summary>
        /// The inner exception is kept as InnerException, preserving the wrapped failure's details.
        /// </summary>
        public RecipeLimitException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
