/*
 * Exception for a refused permission. The message constructors wrap the given text, so passing
 * "edit users" yields "Permission to edit users denied".
 */
using System;

namespace CysaRio.Authorities.Entities
{
    public class AuthorityException : Exception
    {
        public AuthorityException() { }

        public AuthorityException(string message) 
            : base(String.Format("Permission to {0} denied", message)) {}

        public AuthorityException(string message, Exception innerException) 
            : base(String.Format("Permission to {0} denied", message), innerException) {}

    }
}
