/*
 * Program entry point; constructing ClientConfig runs the whole interactive session.
 */
namespace melnoLia.Client.Config
{
	internal class ConfigLauncher
	{
        private static void Main(string[] args)
        {
            new ClientConfig(args);
        }
    }
}
