/*
 * Application-specific exception that carries only a message.
 */
using System;

namespace Gardanix.Galileo.Library
{
    public class GardanixException : ApplicationException
    {
        public GardanixException(string message) : base(message) { }
    }
}
