/*
 * Exception type that carries nothing but the message handed to Exception.
 */
using System;

namespace ClientLib
{
    public class InstallerException : Exception
    {
        public InstallerException(String message) : base(message)
        {
        }
    }
}
