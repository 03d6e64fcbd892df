using System;
using System.IO;
using ZalriNor.App;
using Localization;

namespace Host {
	/// <summary>
	/// Writes timestamped lines to a per-run log file and forwards each formatted line to
	/// registered handlers.
	/// </summary>
	internal static class Logger {
		static Action<string> lineHandlers;
		static StreamWriter writer;
		static string logFilePath;
		static readonly object syncRoot = new object ();
		/// <summary>
		/// Lock-free add: retries the compare-exchange until no other thread swapped the handler
		/// list in between, so concurrent adds are never lost.
		/// </summary>
		public static void AddLineHandler (Action<string> value) {
			Action<string> current = lineHandlers, seen;
			do {
				seen = current;
				Action<string> updated = (Action<string>)Delegate.Combine (seen, value);
				current = System.Threading.Interlocked.CompareExchange (ref lineHandlers, updated, seen);
			} while (current != seen);
		}
		/// <summary>
		/// Same retry loop as AddLineHandler; removing a handler that was never added leaves the
		/// list unchanged.
		/// </summary>
		public static void RemoveLineHandler (Action<string> value) {
			Action<string> current = lineHandlers, seen;
			do {
				seen = current;
				Action<string> updated = (Action<string>)Delegate.Remove (seen, value);
				current = System.Threading.Interlocked.CompareExchange (ref lineHandlers, updated, seen);
			} while (current != seen);
		}
		public static string GetLogFilePath () {
			return logFilePath;
		}
		static void SetLogFilePath (string path) {
			logFilePath = path;
		}
		/// <summary>
		/// Any failure here is swallowed, leaving writer null; Write then skips the file but still
		/// notifies handlers.
		/// </summary>
		public static void InitializeLog () {
			try {
				string directory = Path.Combine (AppConfig.ConfigDir, StringTable.GetString60 ());
				Directory.CreateDirectory (directory);
				SetLogFilePath (Path.Combine (directory, StringTable.GetString66 () + DateTime.Now.ToString (StringTable.GetString67 ()) + StringTable.GetString68 ()));
				// Opens in append mode with AutoFlush so each line reaches disk immediately.
				writer = new StreamWriter (GetLogFilePath (), true) { AutoFlush = true };
				LogInfo (StringTable.GetString69 ());
			} catch {
			}
		}
		public static void LogInfo (string message) { Write (StringTable.GetString70 (), message); }
		public static void LogWarning (string message) { Write (StringTable.GetString71 (), message); }
		/// <summary>
		/// The file write is serialized by the lock, but handlers run outside it, so a slow handler
		/// never blocks other writers.
		/// </summary>
		static void Write (string level, string message) {
			string line = $"{DateTime.Now.ToString (StringTable.GetString72 ())}{StringTable.GetString73 ()}{level}{StringTable.GetString73 ()}{message}";
			lock (syncRoot) {
				try {
					writer?.WriteLine (line);
				} catch {
				}
			}
			lineHandlers?.Invoke (line);
		}
	}
}
