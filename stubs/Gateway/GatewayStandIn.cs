// A plain stand-in for the melnoLia Gateway (the bank's payment server, not rebuilt here): it answers the
// V_XML requests of the melnoLia Client on loopback, computed from each request.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace melnoLia.Gateway
{
	public class GatewayStandIn
	{
		private static Dictionary<string, string> track2SessionKeys = new Dictionary<string, string>();

		private static void Main(string[] args)
		{
			string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
			start(prefix);
			Console.WriteLine("melnoLia Gateway stand-in listening on " + prefix);
			Thread.Sleep(Timeout.Infinite);
		}

		public static void start(string prefix)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			new Thread(() => {
				while (true)
					serve(listener.GetContext());
			}) { IsBackground = true }.Start();
		}

		private static void serve(HttpListenerContext context)
		{
			try {
				if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/melnoLiaGateway/Gateway.aspx") {
					context.Response.StatusCode = 404;
					return;
				}
				XmlDocument request = new XmlDocument();
				request.Load(context.Request.InputStream);
				byte[] body = Encoding.UTF8.GetBytes(answer(request.DocumentElement).OuterXml);
				context.Response.ContentType = "text/xml";
				context.Response.OutputStream.Write(body, 0, body.Length);
			}
			catch (Exception e) {
				Console.Error.WriteLine(e.Message);
				context.Response.StatusCode = 400;
			}
			finally {
				context.Response.Close();
			}
		}

		private static XmlDocument answer(XmlElement request)
		{
			XmlElement element = (XmlElement)request.FirstChild;
			XmlDocument doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("V_XML"));
			root.SetAttribute("Version", request.GetAttribute("Version"));
			root.SetAttribute("Direction", "Response");
			XmlElement reply = (XmlElement)root.AppendChild(doc.ImportNode(element, false));
			reply.SetAttribute("RequestID", Guid.NewGuid().ToString("B"));
			XmlElement result = (XmlElement)reply.AppendChild(doc.CreateElement("Result"));

			string[] broken = check(request, element);
			result.SetAttribute("Status", broken == null ? "0" : "-1");
			result.SetAttribute("Code", broken == null ? "0" : broken[0]);
			result.SetAttribute("Source", broken == null ? "" : "melnoLia Gateway");
			result.SetAttribute("Description", broken == null ? "" : broken[1]);
			if (broken != null)
				return doc;

			if (element.Name == "Security") {
				lock (track2SessionKeys) {
					string mode = element.GetAttribute("Mode");
					if (!track2SessionKeys.ContainsKey(mode))
						track2SessionKeys[mode] = RandomNumberGenerator.GetHexString(32);
					addTag(reply, "Track2SessionKey", track2SessionKeys[mode]);
				}
			} else if (element.Name == "Transaction") {
				DateTime now = DateTime.Now;
				addTag(reply, "AcquirerDate", now.ToString("yyyyMMdd"));
				addTag(reply, "AcquirerTime", now.ToString("HHmmss"));
				addTag(reply, "AcquirerReference", now.ToString("yyMMdd") + ":" + digits(8));
				addTag(reply, "Amount", tag(element, "Amount"));
				addTag(reply, "AuthorisationCode", digits(6));
				addTag(reply, "ReconReference", digits(12));
				addTag(reply, "Terminal", digits(8));
				addTag(reply, "TransactionIndex", Guid.NewGuid().ToString("B"));
				addTag(reply, "MerchantReference", tag(element, "MerchantReference"));
			}
			return doc;
		}

		private static string[] check(XmlElement request, XmlElement element)
		{
			string command = element.Name + "/" + element.GetAttribute("Command");
			string mode = element.GetAttribute("Mode");
			Guid guid;
			long amount;

			if (mode != "Test" && mode != "Live")
				return new string[] { "1", "Mode '" + mode + "' is not Test or Live" };
			if (command == "Security/GetTrack2SessionKey")
				return null;
			if (command != "System/Ping" && command != "Transaction/Debit")
				return new string[] { "2", "Command '" + command + "' is not supported" };
			if (!Guid.TryParse(request.GetAttribute("CertificateID"), out guid))
				return new string[] { "3", "CertificateID '" + request.GetAttribute("CertificateID") + "' is not a GUID" };
			if (!Guid.TryParse(element.GetAttribute("ApplicationID"), out guid))
				return new string[] { "4", "ApplicationID '" + element.GetAttribute("ApplicationID") + "' is not a GUID" };
			if (command == "System/Ping")
				return null;
			if (!long.TryParse(tag(element, "Amount"), out amount) || amount <= 0)
				return new string[] { "5", "Amount '" + tag(element, "Amount") + "' is not a whole number above 0" };
			if (!luhn(tag(element, "CCNumber")))
				return new string[] { "6", "CCNumber '" + tag(element, "CCNumber") + "' fails the Luhn check" };
			if (!Regex.IsMatch(tag(element, "ExpiryDate"), "^(0[1-9]|1[0-2])[0-9]{4}$"))
				return new string[] { "7", "ExpiryDate '" + tag(element, "ExpiryDate") + "' is not MMYYYY" };
			if (tag(element, "Currency") == "")
				return new string[] { "8", "Currency is not given" };
			return null;
		}

		private static bool luhn(string number)
		{
			if (!Regex.IsMatch(number, "^[0-9]+$"))
				return false;
			int sum = 0;
			for (int i = 0; i < number.Length; i++) {
				int digit = (number[number.Length - 1 - i] - '0') * (i % 2 + 1);
				sum += digit > 9 ? digit - 9 : digit;
			}
			return sum % 10 == 0;
		}

		private static string tag(XmlElement element, string name)
		{
			XmlNode node = element.SelectSingleNode(name);
			return node == null ? "" : node.InnerText;
		}

		private static void addTag(XmlElement element, string name, string value)
		{
			element.AppendChild(element.OwnerDocument.CreateElement(name)).InnerText = value;
		}

		private static string digits(int length)
		{
			return RandomNumberGenerator.GetString("0123456789", length);
		}
	}
}
