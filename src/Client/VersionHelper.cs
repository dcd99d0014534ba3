/*
 * Holds the program's base directory, where the config and error files live.
 */
using System;

namespace melnoLia.Client.Internal
{
	public static class VersionHelper
	{
		public static readonly string APPDIR = AppContext.BaseDirectory;
	}
}
