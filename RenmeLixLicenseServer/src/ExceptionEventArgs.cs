using System;

namespace RenmeLix.LicenseServer
{
    /// <summary>
    /// Event data for an error in the server
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        private Exception _Exception;

        public ExceptionEventArgs(Exception exception)
        {
            _Exception = exception;
        }

        public Exception Exception
        {
            get
            {
                return _Exception;
            }
        }
    }
}
