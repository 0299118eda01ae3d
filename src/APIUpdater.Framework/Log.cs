/*
 * Defines the log levels and a listener that echoes each message at or above its threshold to the
 * console and appends it to a file.
 */
using System;
using System.IO;

namespace APIUpdater.Framework.Log
{
	public enum LogLevel
	{
		Debug,
		Info,
		Warning,
		Error
	}

	public interface IAPIUpdaterListener
	{
		bool WillLog(LogLevel level);
		void Log(LogLevel level, string message);
	}

	public class ConsoleListener : IAPIUpdaterListener
	{
		private readonly string name;
		private readonly string messageFilePath;
		private readonly LogLevel level;

		public ConsoleListener(string name, string messageFilePath, LogLevel level)
		{
			this.name = name;
			this.messageFilePath = messageFilePath;
			this.level = level;
		}

		/// <summary>
		/// Levels compare by declaration order, so a listener set to Warning passes Warning and
		/// Error but drops Debug and Info.
		/// </summary>
		public bool WillLog(LogLevel level) => level >= this.level;

		public void Log(LogLevel level, string message)
		{
			if (!WillLog(level))
				return;
			var line = $"[{name}] {level}: {message}";
			Console.WriteLine(line);
			File.AppendAllText(messageFilePath, line + Environment.NewLine);
		}
	}
}
