using System;
using System.IO;
using System.Text;

namespace loginManagerCore
{
	public class DebugLogger
	{
		private string logFilePath;

		public DebugLogger(string filePath)
		{
			this.logFilePath = filePath;
		}

		public void logDebugMsg(string msg)
		{
			var sb = new StringBuilder();
			sb.AppendFormat("{0} {1}{2}", DateTime.Now, msg, Environment.NewLine);
			using (var w = new StreamWriter(logFilePath, true))
			{
				w.WriteLine(sb);
			}
			//write out the data to any listeners via events
			if (dataWrittenHandler != null)
			{
				dataWrittenHandler(this, new DataWrittenToLogEventArgs(sb.ToString()));
			}
		}
		//create the necessary delegate and event object
		public delegate void DataWrittenToLogEventHandler(object sender, DataWrittenToLogEventArgs args);
		public event DataWrittenToLogEventHandler dataWrittenHandler;
	}

	//create custom eventargs 
	public class DataWrittenToLogEventArgs : EventArgs
	{
		private string _message;
		public DataWrittenToLogEventArgs(string msgIn)
		{
			_message = msgIn;
		}
		public string message
		{
			get
			{
				return _message;
			}
		}
	}
}
