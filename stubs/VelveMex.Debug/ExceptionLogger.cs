// Stand-in for the outside VelveMex.Debug.ExceptionLogger: writes caught exceptions to log4net.
using System;
using log4net;

namespace VelveMex.Debug
{
	public class ExceptionLogger
	{
		static readonly ExceptionLogger instance = new ExceptionLogger();
		static readonly ILog logger = LogManager.GetLogger(typeof(ExceptionLogger));

		public static ExceptionLogger Instance
		{
			get { return instance; }
		}

		public void Log(Exception exception, string source)
		{
			logger.Error(source, exception);
		}

		public void Log(string message, string source)
		{
			logger.Error(source + ": " + message);
		}
	}
}
