/*
 * Converts Guids to and from text; Text gives the braced "B" form, and Guid throws FormatException
 * naming the setting.
 */
using System;

namespace melnoLia.Client.Internal
{
	public static class GuidUtils
	{
		public static string Text(System.Guid guid)
		{
			return guid.ToString("B");
		}

		public static bool IsEmpty(System.Guid guid)
		{
			return guid == System.Guid.Empty;
		}

		public static System.Guid Guid(string text, string name)
		{
			System.Guid guid;
			if (!System.Guid.TryParse(text, out guid))
				throw new FormatException("\"" + text + "\" is not a valid " + name);
			return guid;
		}
	}
}
