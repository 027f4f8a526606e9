/*
 * Formats a message, prints it to the console with a prefix for its level, then hands the
 * unprefixed text to every handler registered through AddExternalLog. Exceptions take a separate
 * route: the console gets the message followed by the exception's full text, and the
 * AddExternalExceptionLog handlers are called. Handlers see only messages written after they were
 * added.
 */
using System;

namespace Welremex
{
	public enum LogType
	{
		Error,
		Warning,
		Log
	}

	/// <summary>
	/// What a plain-log handler receives: the formatted text without its console prefix, and its
	/// level.
	/// </summary>
	public struct LogMessage
	{
		public readonly string payload;

		public readonly LogType type;

		public LogMessage(string payload, LogType type)
		{
			this.payload = payload;
			this.type = type;
		}
	}

	public struct LogExceptionMessage
	{
		public readonly string payload;

		public readonly Exception exception;

		public LogExceptionMessage(string payload, Exception exception)
		{
			this.payload = payload;
			this.exception = exception;
		}
	}

	/// <summary>
	/// Writes to the console (the player log) and to the external logs, from any thread.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Multicast delegate: a handler added twice is called twice per message.
		/// </summary>
		private static Action<LogMessage> externalLogs;

		private static Action<LogExceptionMessage> externalExceptionLogs;

		public static void AddExternalLog(Action<LogMessage> log)
		{
			externalLogs += log;
		}

		public static void AddExternalExceptionLog(Action<LogExceptionMessage> log)
		{
			externalExceptionLogs += log;
		}

		public static void Write(string format, params object[] args)
		{
			WriteMessage(LogType.Log, format, args);
		}

		public static void WriteWarning(string format, params object[] args)
		{
			WriteMessage(LogType.Warning, format, args);
		}

		public static void WriteError(string format, params object[] args)
		{
			WriteMessage(LogType.Error, format, args);
		}

		public static void WriteException(Exception exception)
		{
			WriteExceptionMessage(exception.Message, exception);
		}

		/// <summary>
		/// Unlike the params overload, this always runs string.Format, so the format must be valid
		/// even when it holds no placeholder.
		/// </summary>
		public static void WriteException<T>(string format, Exception exception, T arg)
		{
			WriteExceptionMessage(string.Format(format, arg), exception);
		}

		public static void WriteException(string format, Exception exception, params object[] args)
		{
			WriteExceptionMessage(Format(format, args), exception);
		}

		/// <summary>
		/// With no arguments the format is returned as is, so text holding braces, such as "{x}",
		/// is not parsed and cannot make string.Format throw.
		/// </summary>
		private static string Format(string format, object[] args)
		{
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}

		private static void WriteMessage(LogType type, string format, object[] args)
		{
			string message = Format(format, args);
			switch (type)
			{
			case LogType.Error:
				Console.WriteLine("Error: " + message);
				break;
			case LogType.Warning:
				Console.WriteLine("Warning: " + message);
				break;
			default:
				Console.WriteLine(message);
				break;
			}
			externalLogs?.Invoke(new LogMessage(message, type));
		}

		private static void WriteExceptionMessage(string message, Exception exception)
		{
			Console.WriteLine("Exception: " + message + "\n" + exception);
			externalExceptionLogs?.Invoke(new LogExceptionMessage(message, exception));
		}
	}
}
