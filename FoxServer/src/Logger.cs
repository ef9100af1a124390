/*
 * Writes timestamped, level-tagged log lines one at a time under a static lock. With IsService
 * set, each line is appended to FoxServer.log in a logs folder one level above the assembly's
 * directory. Otherwise the line goes to the console in the color that LogInfo, LogWarning or
 * LogError passes in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace FoxServer
{
	public static class Logger
	{
		private static string _logPath = "";

		private static bool _isService = false;

		public static bool IsService
		{
			get => _isService;
			set => _isService = value;
		}

		private static object _lock;
		private static Dictionary<LogLevel, ConsoleColor> _colors;

		static Logger()
		{
			_lock = new object();
			_colors = new Dictionary<LogLevel, ConsoleColor>()
			{
				{ LogLevel.INFO, ConsoleColor.White },
				{ LogLevel.WARNING, ConsoleColor.Yellow },
				{ LogLevel.ERROR, ConsoleColor.Red },
				{ LogLevel.CRITIAL, ConsoleColor.DarkRed }
			};

			Assembly assembly = Assembly.GetExecutingAssembly();
			string basePath = Path.GetDirectoryName(assembly.Location);

			// Subir um nível a partir da pasta do assembly
			string dirBase = Path.GetDirectoryName(basePath);

			// For an assembly in C:\app\bin the logs go to C:\app\logs; the folder is created
			// once, when the class is first touched.
			_logPath = Path.Combine(dirBase, "logs");

			if (!Directory.Exists(_logPath))
			{
				Directory.CreateDirectory(_logPath);
			}
		}

		private static void WriteLog(string level, string message, ConsoleColor color)
		{
			lock (_lock)
			{
				if (_isService)
				{
					try
					{
						// Para serviços, sempre escrever no arquivo de log
						string logFile = Path.Combine(_logPath, "FoxServer.log");
						string logMessage = $"{DateTime.Now:dd/M/yyyy HH:mm:ss} [{level}]: {message} {Environment.NewLine}";

						// FileShare.ReadWrite lets other readers keep the file open during the
						// append; the file is opened and closed again for every message.
						using (FileStream stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
						using (StreamWriter writer = new StreamWriter(stream))
						{
							writer.Write(logMessage);
						}
					}
					catch (Exception ex)
					{
						// Se falhar o log em arquivo, tentar EventLog como último recurso
						try
						{
							// If the file write throws, the error text goes to the Windows event
							// log, and a failure there is swallowed so the exception does not
							// reach the caller.
							EventLog.WriteEntry("FoxServer", $"Error writing log: {ex.Message}");
						}
						catch { }
					}
				}
				else
				{
					// Modo console normal
					ConsoleColor originalColor = Console.ForegroundColor;
					// The previous foreground color is restored after the line so later console
					// output keeps its own color.
					Console.ForegroundColor = color;
					Console.WriteLine($"{DateTime.Now:dd/M/yyyy HH:mm:ss} [{level}]: {message}");
					Console.ForegroundColor = originalColor;
				}
			}
		}

		public static void LogInfo(string message)
		{
			WriteLog("INFO", message, ConsoleColor.White);
		}

		public static void LogWarning(string message)
		{
			WriteLog("WARNING", message, ConsoleColor.Yellow);
		}

		public static void LogError(string message)
		{
			WriteLog("ERROR", message, ConsoleColor.Red);
		}
	}

}
