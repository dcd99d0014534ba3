using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using melnoLia.Client.Internal;
using melnoLia.Gateway;
using Xunit;

namespace melnoLia.Client.Config.Tests
{
	public class ClientConfigTests
	{
		private const string certificateID = "{11111111-2222-3333-4444-555555555555}";
		private const string applicationID = "{aaaaaaaa-2222-3333-4444-555555555555}";
		private static readonly string gatewayAddress = startGateway();

		private static string startGateway()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			GatewayStandIn.start("http://localhost:" + port + "/");
			return "http://localhost:" + port;
		}

		private static void configure()
		{
			File.WriteAllText(ConfigSingleton.getConfigFile(), ClientConfig.defaultConfigFileContents
				.Replace("$DEFAULTGATEWAY$", "host").Replace("portal.hostgateway.example", gatewayAddress));
		}

		/// <summary>
		/// Each "|" in the input becomes one Enter keypress, so "1||x|" sends "1", an empty line
		/// and "x". Every script must end by choosing X, because the output is required to contain
		/// "Exit.".
		/// </summary>
		private static string run(string input)
		{
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "ClientConfig.dll") {
				WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
			using (Process process = Process.Start(start)) {
				// Output is read asynchronously before input is written, so the child cannot stall
				// on a full output pipe.
				Task<string> output = process.StandardOutput.ReadToEndAsync();
				process.StandardInput.Write(input.Replace("|", "\n"));
				process.StandardInput.Close();
				// After 30 seconds the whole process tree is killed and the test fails with
				// whatever output was produced.
				if (!process.WaitForExit(30000)) {
					process.Kill(true);
					Assert.Fail("ClientConfig did not exit: " + output.Result);
				}
				Assert.Contains("Exit.", output.Result);
				return output.Result;
			}
		}

		/// <summary>
		/// The path is an XPath under XML/GATEWAYS; a missing node throws and fails the test.
		/// </summary>
		private static string setting(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(ConfigSingleton.getConfigFile());
			return doc.SelectSingleNode("XML/GATEWAYS/" + path).InnerText;
		}

		[Fact]
		public void firstStartAsksForTheDefaultGatewayAndCreatesTheConfigFile()
		{
			File.Delete(ConfigSingleton.getConfigFile());
			string output = run("nowhere|host|X|");
			Assert.Contains("Invalid entry!", output);
			Assert.Contains("Configuration file created successfully", output);
			Assert.Equal("host", setting("DEFAULTS/DEFAULTGATEWAY"));
		}

		[Fact]
		public void captureDefaultCertificateIDReasksInvalidOnesAndAsksBeforeReplacing()
		{
			configure();
			string other = "{22222222-2222-3333-4444-555555555555}";
			// Checks that invalid text is asked for again, that the first ID is stored, and that a
			// second ID is confirmed before it replaces the first.
			string output = run("1||not-a-guid|" + certificateID + "|Y|1||" + other + "|Y|Y|X|");
			Assert.Contains("\"not-a-guid\" is not a valid Certificate", output);
			Assert.Contains("Default CertificateID set to " + certificateID, output);
			Assert.Contains("Do you want to make it " + other, output);
			Assert.Equal(other, setting("GATEWAY[@Name='host']/DEFAULTCERTIFICATEID"));
		}

		[Fact]
		public void setClientAuthenticationStoresTheCertificateFileAndDisables()
		{
			configure();
			string before = File.ReadAllText(ConfigSingleton.getConfigFile());
			Assert.Contains("UNSUCCESFUL", run("2|nowhere|X|"));
			Assert.DoesNotContain("Client Authentication Enabled", run("2|host|1|X|X|"));
			// The unknown gateway and the aborted entry must leave the file byte-for-byte
			// unchanged.
			Assert.Equal(before, File.ReadAllText(ConfigSingleton.getConfigFile()));

			// A self-signed certificate exported as PKCS#12 with password "secret" gives the file
			// source a real file to point at.
			string folder = Directory.CreateTempSubdirectory().FullName;
			using (RSA key = RSA.Create(2048)) {
				CertificateRequest request = new CertificateRequest("CN=melnoLia client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
					File.WriteAllBytes(Path.Combine(folder, "client.pfx"), certificate.Export(X509ContentType.Pkcs12, "secret"));
			}
			Assert.Contains("Client Authentication Enabled", run("2|host|1|1|" + folder + "|client.pfx|secret|Y|X|"));
			Assert.Equal("yes", setting("GATEWAY[@Name='host']/CLIENTAUTHENTICATION"));
			Assert.Equal("file", setting("GATEWAY[@Name='host']/CERTIFICATESOURCE"));
			Assert.Equal(folder, setting("GATEWAY[@Name='host']/CERTIFICATEPATH"));
			Assert.Equal("client.pfx", setting("GATEWAY[@Name='host']/CERTIFICATEFILE"));
			Assert.Equal("secret", setting("GATEWAY[@Name='host']/CERTIFICATEPASSWORD"));

			// An empty gateway answer lands in host's section, as the following assertion checks.
			Assert.Contains("Client Authentication Disabled", run("2||2|X|"));
			Assert.Equal("no", setting("GATEWAY[@Name='host']/CLIENTAUTHENTICATION"));

			// A null gateway writes and reads the DEFAULTS section, not host's.
			CurrentSettings.setClientAuthentication(null, "yes");
			Assert.Equal("yes", CurrentSettings.getClientAuthentication(null));
		}

		[Fact]
		public void showClientHomeLocationPrintsTheProgramFolder()
		{
			configure();
			Assert.Contains("The melnoLia Client Home location is: . . .\r\n\r\n" + AppContext.BaseDirectory, run("5|X|"));
		}

		[Fact]
		public void applicationIdPingSucceedsAgainstTheGateway()
		{
			configure();
			string output = run("3||" + certificateID + "|" + applicationID + "|Test|X|");
			Assert.Contains("The ApplicationID Gateway Ping was successful", output);
		}

		[Fact]
		public void trialTransactionPrintsTheGatewaysAnswerOrItsError()
		{
			configure();
			string output = run("4||" + certificateID + "|" + applicationID + "|Test|||ZAR|4|||||4242424242424241||ZAR|X|");
			Assert.Contains("The transaction was processed successfully", output);
			Assert.Matches(@"Request ID : \{[0-9a-f-]{36}\}", output);
			Assert.Contains("Application ID : " + applicationID, output);
			Assert.Contains("Mode : Test", output);
			Assert.Matches(@"Amount : 1\s", output);
			Assert.Matches(@"Acquirer Date : \d{8}\s", output);
			Assert.Matches(@"Authorisation Code : \d{6}\s", output);
			Assert.Contains("The transaction was not successful", output);
			Assert.Contains("Code : 6", output);
			Assert.Contains("Description : CCNumber '4242424242424241' fails the Luhn check", output);
		}

		[Fact]
		public void track2SessionKeyIsObtainedFromTheGateway()
		{
			configure();
			string output = run("A||Test|X|");
			Assert.Contains("Track2 Session Key obtained succesfully", output);
			Assert.Matches(@"\s{7}[0-9A-F]{32}\s", output);
		}

		[Fact]
		public void anErrorAnswerThrowsResultExceptionWhenAskedTo()
		{
			configure();
			Enterprise tx = new Enterprise();
			tx.Gateway = "host";
			tx.CertificateID = certificateID;
			tx.ResultExceptionAction = ResultExceptionAction.ThrowResultException;
			tx.ping("not-a-guid", "Test");
			ResultException e = Assert.Throws<ResultException>(() => tx.execute());
			Assert.Equal("4", e.Code);
			Assert.Equal("ApplicationID 'not-a-guid' is not a GUID", e.Description);
		}
	}
}
