/*
 * The error that the login manager raises: it carries one status code, readable by the caller.
 */
using System;

namespace loginManagerCore
{
    public enum loginManagerStatusCode
    {
        RE_AUTHENTICATE_REQUIRED,
        NETWORK_ERROR,
        INVALID_AUTHENTICATION_CREDENTIALS
    }

    public class LoginManagerException : Exception
    {
        private loginManagerStatusCode _statusCode;

        public LoginManagerException(loginManagerStatusCode statusCode)
            : base(statusCode.ToString())
        {
            this._statusCode = statusCode;
        }

        public loginManagerStatusCode statusCode
        {
            get { return _statusCode; }
        }
    }
}
