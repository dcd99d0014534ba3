/*
 * Reads and writes per-gateway settings in the XML config file, reloading it from disk on every
 * call, so there is no cache to refresh. A null gateway selects the XML/GATEWAYS/DEFAULTS element;
 * any other name selects the GATEWAY element whose Name attribute matches. Getters return null
 * when the section or the setting is absent. Setters load the file, edit the matching element and
 * save it at once.
 */
using System;
using System.Xml;

namespace melnoLia.Client.Internal
{
	public static class CurrentSettings
	{
		public static string getConfigFilePath()
		{
			return ConfigSingleton.getConfigFile();
		}

		/// <summary>
		/// Keeping whitespace nodes lets set save the file with its existing layout instead of
		/// reformatting it.
		/// </summary>
		private static XmlDocument load()
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.Load(getConfigFilePath());
			return doc;
		}

		/// <summary>
		/// The Name match is an exact, case-sensitive string comparison, and the first matching
		/// GATEWAY wins; an unknown name gives null.
		/// </summary>
		private static XmlElement section(XmlDocument doc, string gateway)
		{
			if (gateway == null)
				return (XmlElement)doc.SelectSingleNode("XML/GATEWAYS/DEFAULTS");
			foreach (XmlElement element in doc.SelectNodes("XML/GATEWAYS/GATEWAY"))
				if (element.GetAttribute("Name") == gateway)
					return element;
			return null;
		}

		/// <summary>
		/// Name is an XPath relative to the section; a present but empty element gives "" rather
		/// than null.
		/// </summary>
		internal static string get(string gateway, string name)
		{
			XmlElement parent = section(load(), gateway);
			XmlNode node = parent == null ? null : parent.SelectSingleNode(name);
			return node == null ? null : node.InnerText;
		}

		/// <summary>
		/// A missing setting element is created and appended at the end of the section, then the
		/// whole file is saved.
		/// </summary>
		private static void set(string gateway, string name, string value)
		{
			XmlDocument doc = load();
			// A non-null gateway goes through getGateway, which throws for a name not in the file,
			// so set never creates a new GATEWAY section.
			XmlElement parent = section(doc, gateway == null ? null : getGateway(gateway));
			XmlNode node = parent.SelectSingleNode(name) ?? parent.AppendChild(doc.CreateElement(name));
			node.InnerText = value;
			doc.Save(getConfigFilePath());
		}

		/// <summary>
		/// Null resolves to the DEFAULTGATEWAY value stored under DEFAULTS, which may itself be
		/// null; a known name is returned unchanged.
		/// </summary>
		public static string getGateway(string gateway)
		{
			if (gateway == null)
				return get(null, "DEFAULTGATEWAY");
			if (section(load(), gateway) == null)
				throw new ArgumentException("Gateway '" + gateway + "' is not in " + getConfigFilePath());
			return gateway;
		}

		public static string getGatewayAddress(string gateway)
		{
			return get(gateway, "ADDRESS");
		}

		public static string RequestURI(string gateway, string suffix)
		{
			string address = getGatewayAddress(gateway);
			return (address.Contains("://") ? address : "https://" + address) + get(gateway, "PATH") + suffix;
		}

		public static string getCertificateID(string gateway)
		{
			return get(gateway, "DEFAULTCERTIFICATEID");
		}

		/// <summary>
		/// A missing or empty setting gives Guid.Empty; other text must parse, or a FormatException
		/// names DEFAULTCERTIFICATEID.
		/// </summary>
		public static Guid getGatewayDefaultCertificateID(string gateway)
		{
			string certificateID = getCertificateID(gateway);
			return String.IsNullOrEmpty(certificateID) ? Guid.Empty : GuidUtils.Guid(certificateID, "DEFAULTCERTIFICATEID");
		}

		/// <summary>
		/// Values are stored as given, with no check of their format.
		/// </summary>
		public static void setGatewayDefaultCertificateID(string gateway, string certificateID)
		{
			set(gateway, "DEFAULTCERTIFICATEID", certificateID);
		}

		public static string getClientAuthentication(string gateway)
		{
			return get(gateway, "CLIENTAUTHENTICATION");
		}

		public static void setClientAuthentication(string gateway, string clientAuthentication)
		{
			set(gateway, "CLIENTAUTHENTICATION", clientAuthentication);
		}

		public static string getCertificateSource(string gateway)
		{
			return get(gateway, "CERTIFICATESOURCE");
		}

		public static void setCertificateSource(string gateway, string certificateSource)
		{
			set(gateway, "CERTIFICATESOURCE", certificateSource);
		}

		public static string getCertificatePath(string gateway)
		{
			return get(gateway, "CERTIFICATEPATH");
		}

		public static void setCertificatePath(string gateway, string certificatePath)
		{
			set(gateway, "CERTIFICATEPATH", certificatePath);
		}

		public static string getCertificateFile(string gateway)
		{
			return get(gateway, "CERTIFICATEFILE");
		}

		public static void setCertificateFile(string gateway, string certificateFile)
		{
			set(gateway, "CERTIFICATEFILE", certificateFile);
		}

		public static string getCertificatePassword(string gateway)
		{
			return get(gateway, "CERTIFICATEPASSWORD");
		}

		public static void setCertificatePassword(string gateway, string certificatePassword)
		{
			set(gateway, "CERTIFICATEPASSWORD", certificatePassword);
		}
	}
}
