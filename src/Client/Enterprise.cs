/*
 * Builds a V_XML request, posts it to the configured gateway and exposes the reply. Callers first
 * call prepare, which starts a new document and leaves a cursor on the category element. They then
 * add attributes and tags through the cursor and close it with closeElement. execute sends the
 * document, keeps the reply element and fills the Result properties; getAttribute and getTag then
 * read that reply. ping and getTrack2SessionKey bundle this sequence, and all steps share the
 * request, element and answer fields.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using melnoLia.Client.Internal;

namespace melnoLia.Client
{
	public class Enterprise
	{
		/// <summary>
		/// The request document being built; prepare replaces it.
		/// </summary>
		private XmlDocument request;
		/// <summary>
		/// Write cursor: setAttribute and setTag act on this element.
		/// </summary>
		private XmlElement element;
		/// <summary>
		/// First child of the last response's root element; it stays until the next execute.
		/// </summary>
		private XmlElement answer;

		public string Gateway { get; set; }
		public string CertificateID { get; set; }
		/// <summary>
		/// Defaults to ReturnResultStatus, the enum's zero value, so an error answer is returned
		/// rather than thrown.
		/// </summary>
		public ResultExceptionAction ResultExceptionAction { get; set; }
		public string ResultCode { get; private set; }
		public string ResultSource { get; private set; }
		public string ResultDescription { get; private set; }

		/// <summary>
		/// Produces, for example, &lt;V_XML Version="…" Direction="Request"&gt;&lt;System
		/// Command="Ping" Mode="Test"/&gt;&lt;/V_XML&gt;, with Version taken from the DEFAULTS
		/// section.
		/// </summary>
		public void prepare(string category, string command, string applicationID, string mode)
		{
			request = new XmlDocument();
			XmlElement root = (XmlElement)request.AppendChild(request.CreateElement("V_XML"));
			root.SetAttribute("Version", CurrentSettings.get(null, "VERSION"));
			root.SetAttribute("Direction", "Request");
			element = (XmlElement)root.AppendChild(request.CreateElement(category));
			if (applicationID != null)
				element.SetAttribute("ApplicationID", applicationID);
			element.SetAttribute("Command", command);
			element.SetAttribute("Mode", mode);
		}

		public void setAttribute(string name, string value)
		{
			element.SetAttribute(name, value);
		}

		/// <summary>
		/// The cursor does not move, so repeated calls add sibling tags under the same element.
		/// </summary>
		public void setTag(string name, string value)
		{
			element.AppendChild(request.CreateElement(name)).InnerText = value;
		}

		/// <summary>
		/// After the category element is closed the cursor sits on V_XML, so further tags would
		/// land under the root.
		/// </summary>
		public void closeElement()
		{
			element = (XmlElement)element.ParentNode;
		}

		public void ping(string applicationID, string mode)
		{
			prepare("System", "Ping", applicationID, mode);
			closeElement();
		}

		public ResultStatus execute()
		{
			// The CertificateID goes on the root element, not on the category element; when it is
			// null the attribute is left out.
			if (CertificateID != null)
				request.DocumentElement.SetAttribute("CertificateID", CertificateID);

			HttpClientHandler handler = new HttpClientHandler();
			// Only "yes", in any case, attaches a client certificate; a missing setting compares
			// unequal.
			if ("yes".Equals(CurrentSettings.getClientAuthentication(Gateway), StringComparison.OrdinalIgnoreCase))
				handler.ClientCertificates.Add(clientCertificate());
			using (HttpClient client = new HttpClient(handler)) {
				// TIMEOUT comes from DEFAULTS and is read as seconds; a missing or non-numeric
				// value makes int.Parse throw before anything is sent.
				client.Timeout = TimeSpan.FromSeconds(int.Parse(CurrentSettings.get(null, "TIMEOUT")));
				HttpContent content = new StringContent(request.OuterXml, Encoding.UTF8, "text/xml");
				// A null Gateway reads ADDRESS and PATH from the DEFAULTS section, not from the
				// default gateway's section.
				HttpResponseMessage response = client.PostAsync(CurrentSettings.RequestURI(Gateway, ""), content).GetAwaiter().GetResult();
				XmlDocument doc = new XmlDocument();
				// A non-success HTTP status throws HttpRequestException before the body is parsed.
				doc.LoadXml(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().GetAwaiter().GetResult());
				answer = (XmlElement)doc.DocumentElement.FirstChild;
			}

			XmlElement result = (XmlElement)answer.SelectSingleNode("Result");
			ResultCode = result.GetAttribute("Code");
			ResultSource = result.GetAttribute("Source");
			ResultDescription = result.GetAttribute("Description");
			// Status is cast without a range check, so codes other than -1 and 0 pass through as
			// unnamed ResultStatus values.
			ResultStatus status = (ResultStatus)int.Parse(result.GetAttribute("Status"));
			if (status == ResultStatus.Error && ResultExceptionAction == ResultExceptionAction.ThrowResultException)
				throw new ResultException(ResultCode, ResultSource, ResultDescription);
			return status;
		}

		/// <summary>
		/// The "file" source loads a PKCS#12 file from CERTIFICATEPATH joined with CERTIFICATEFILE.
		/// Any other source searches the LocalMachine personal store by subject name using the
		/// DEFAULTCERTIFICATEID setting, not the CertificateID property. Passing false to Find also
		/// matches invalid certificates, and the [0] index throws when none matches.
		/// </summary>
		private X509Certificate2 clientCertificate()
		{
			if ("file".Equals(CurrentSettings.getCertificateSource(Gateway), StringComparison.OrdinalIgnoreCase))
				return X509CertificateLoader.LoadPkcs12FromFile(
					Path.Combine(CurrentSettings.getCertificatePath(Gateway), CurrentSettings.getCertificateFile(Gateway)),
					CurrentSettings.getCertificatePassword(Gateway));

			using (X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
				certStore.Open(OpenFlags.ReadOnly);
				return certStore.Certificates.Find(X509FindType.FindBySubjectName, CurrentSettings.getCertificateID(Gateway), false)[0];
			}
		}

		public string getAttribute(string name)
		{
			return answer.GetAttribute(name);
		}

		/// <summary>
		/// Reads from the last reply; a missing tag gives null.
		/// </summary>
		public string getTag(string name)
		{
			XmlNode node = answer.SelectSingleNode(name);
			return node == null ? null : node.InnerText;
		}

		public string getTrack2SessionKey(string mode)
		{
			prepare("Security", "GetTrack2SessionKey", null, mode);
			closeElement();
			// This throws on an error answer whatever ResultExceptionAction says.
			if (execute() == ResultStatus.Error)
				throw new ResultException(ResultCode, ResultSource, ResultDescription);
			return getTag("Track2SessionKey");
		}
	}
}
