/*
 * Appends timestamped messages to one log file and then passes each finished entry to any
 * subscribed listeners. The file path is fixed when the logger is created and used for every
 * message.
 */
using System;
using System.IO;
using System.Text;

namespace loginManagerCore
{
    public class DebugLogger
    {
        private string logFilePath;
        public event DataWrittenToLogEventHandler dataWrittenHandler;

        public DebugLogger(string filePath)
        {
            logFilePath = filePath;
        }
        public delegate void DataWrittenToLogEventHandler(object sender, DataWrittenToLogEventArgs args);
        public void logDebugMsg(string msg)
        {
            StringBuilder debugMsg = new StringBuilder();
            // From my experience, it is a safe bet that a log file as being checked by a developer will remain small and so formatting each line with the DateTime String should be okay.
            debugMsg.AppendFormat("{0} {1}{2}", DateTime.Now, msg, System.Environment.NewLine);
            // Append mode adds to any existing file. The writer is disposed after each message, so
            // the file stays open only while one entry is written.
            using (var textStream = new StreamWriter(logFilePath, true))
            {
                textStream.WriteLine(debugMsg);
            }

            // raise the event so that the subscribers, if any, can print the information visually, etc.
            if (dataWrittenHandler != null)
            {
                // Listeners get the same text that was written, with its timestamp and trailing
                // newline.
                dataWrittenHandler(this, new DataWrittenToLogEventArgs(debugMsg.ToString()));
            }

        }
    }
}
