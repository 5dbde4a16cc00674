using log4net;
using System;
using System.IO;

namespace FennoNo.SmartJobManager.Library.Extensions
{
	/// <summary>
	/// Without logStackTrace, only the first line of exception.ToString() is appended to the
	/// message.
	/// </summary>
	public static class LogExtensions
	{
		public static void Info(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace)
			{
				log.Info(message, exception);
			}
			else
			{
				log.Info(GetMessage(message, exception));
			}
		}

		public static void Warn(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace)
			{
				log.Warn(message, exception);
			}
			else
			{
				var msg = GetMessage(message, exception);
				if (msg != null)
					log.Warn(msg);
			}
		}

		public static void Error(this ILog log, string message, Exception exception, bool logStackTrace)
		{
			if (logStackTrace)
			{
				log.Error(message, exception);
			}
			else
			{
				var msg = GetMessage(message, exception);
				if (msg != null)
					log.Error(msg);
			}
		}

		/// <summary>
		/// A null exception returns the message unchanged. E.g. "Save failed" with an IOException
		/// gives "Save failed", a newline, then "System.IO.IOException: ...".
		/// </summary>
		private static string GetMessage(string message, Exception exception)
		{
			if (exception == null)
			{
				return message;
			}

			using (var reader = new StringReader(exception.ToString()))
			{
				string exceptionMessage = reader.ReadLine();
				if (exceptionMessage == null)
				{
					return message;
				}

				return message + Environment.NewLine + exceptionMessage;
			}
		}
	}
}
