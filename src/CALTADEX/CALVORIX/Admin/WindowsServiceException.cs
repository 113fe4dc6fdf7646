/*
 * An exception that carries an exit code beside its message, fixed at construction.
 */
using System;

namespace CALTADEX.CALVORIX.Admin
{
    public class WindowsServiceException : Exception
    {
        public WindowsServiceException(int exitCode, string message) : base(message)
        {
            this.exitCode = exitCode;
        }

        public int exitCode { get; private set; }
    }
}
