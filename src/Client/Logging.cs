/*
 * Sends debug text to Debug output and appends timestamped error lines to the ERRORFILE set in
 * DEFAULTS, falling back to Debug output on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace melnoLia.Client.Internal
{
	public static class Logging
	{
		public static void DebugWriteLine(string message)
		{
			Debug.WriteLine(message);
		}

		public static void ErrorWriteLine(string message)
		{
			try {
				File.AppendAllText(Path.Combine(VersionHelper.APPDIR, CurrentSettings.get(null, "ERRORFILE")),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
			}
			catch (Exception e) {
				Debug.WriteLine(e.Message);
			}
		}
	}
}
