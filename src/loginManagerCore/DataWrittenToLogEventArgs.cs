/*
 * Carries the text of one log entry from the logger to its event subscribers.
 */
using System;

namespace loginManagerCore
{
    public class DataWrittenToLogEventArgs : EventArgs
    {
        private string _message;
        public DataWrittenToLogEventArgs(string msgIn)
        {
            this._message = msgIn;
        }

        public string message
        {
            get { return _message; }
        }
    }
}
