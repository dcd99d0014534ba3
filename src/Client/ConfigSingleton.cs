/*
 * Builds the client config file's path inside the program's base directory.
 */
using System.IO;

namespace melnoLia.Client.Internal
{
	public static class ConfigSingleton
	{
		public static string getConfigFile()
		{
			return Path.Combine(VersionHelper.APPDIR, "melnoLiaClient.config");
		}
	}
}
