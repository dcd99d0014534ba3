namespace melnoLia.Client.Config
{
	internal class ConfigLauncher
	{
        private static void Main(string[] args)
        {
            ClientConfig c = new ClientConfig(args);
        }
    }
}
