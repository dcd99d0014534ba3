/*
 * Runs an interactive console tool that makes sure a gateway configuration file exists and then
 * offers a menu for setting certificates and client authentication and for sending test requests
 * to a gateway. The constructor writes the file from a template on first start and then stays in
 * the menu loop until X is chosen. The s_ fields carry the current gateway, certificate ID,
 * application ID, mode and certificate-file details from one menu action to the next, so a value
 * entered once becomes the default at the next prompt. Stored settings are read and written
 * through CurrentSettings, and requests go through Enterprise. Typed values pass through the
 * getInput overloads and validateInput, and typing x at any validated prompt throws, which
 * abandons the current action and returns to the menu.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

using melnoLia.Client.Internal;

namespace melnoLia.Client.Config
{
	internal class ClientConfig
	{
		/// <summary>
		/// Selects which check validateInput applies to a typed value.
		/// </summary>
		private enum InputType
		{
			Email = 1,
			Integer = 2,
			Guid = 3,
			YN = 4,
			Mode = 5
		}

		/// <summary>
		/// The file is written from this template only when no configuration file exists, with
		/// $DEFAULTGATEWAY$ replaced by the gateway chosen at that first start. Each of the three
		/// gateway entries starts with client authentication set to no and file as the certificate
		/// source.
		/// </summary>
		internal const string defaultConfigFileContents =
				  "<XML>\r\n"
				+ "	<GATEWAYS>\r\n"
				+ "		<DEFAULTS>\r\n"
				+ "			<VERSION>2.0</VERSION>\r\n"
				+ "			<TIMEOUT>60</TIMEOUT>\r\n"
				+ "			<FILETRANSFERTIMEOUT>120</FILETRANSFERTIMEOUT>\r\n"
				+ "			<ERRORFILE>melnoLiaClientErrors.txt</ERRORFILE>\r\n"
				+ "			<DEFAULTGATEWAY>$DEFAULTGATEWAY$</DEFAULTGATEWAY>\r\n"
				+ "		</DEFAULTS>\r\n"
				+ "		<GATEWAY Name='ixbezo'>\r\n"
				+ "           <CLIENTAUTHENTICATION>no</CLIENTAUTHENTICATION>\r\n"
				+ "           <CERTIFICATESOURCE>file</CERTIFICATESOURCE>\r\n"
				+ "           <CERTIFICATEPATH></CERTIFICATEPATH>\r\n"
				+ "           <CERTIFICATEPASSWORD></CERTIFICATEPASSWORD>\r\n"
				+ "			<ADDRESS>portal.bankgateway.example</ADDRESS>\r\n"
				+ "			<PATH>/melnoLiaGateway/Gateway.aspx</PATH>\r\n"
				+ "			<KEEPALIVE>true</KEEPALIVE>\r\n"
				+ "           <DEFAULTCERTIFICATEID></DEFAULTCERTIFICATEID>\r\n"
				+ "		</GATEWAY>\r\n"
				+ "		<GATEWAY Name='host'>\r\n"
				+ "           <CLIENTAUTHENTICATION>no</CLIENTAUTHENTICATION>\r\n"
				+ "           <CERTIFICATESOURCE>file</CERTIFICATESOURCE>\r\n"
				+ "           <CERTIFICATEPATH></CERTIFICATEPATH>\r\n"
				+ "           <CERTIFICATEPASSWORD></CERTIFICATEPASSWORD>\r\n"
				+ "			<ADDRESS>portal.hostgateway.example</ADDRESS>\r\n"
				+ "			<PATH>/melnoLiaGateway/Gateway.aspx</PATH>\r\n"
				+ "			<KEEPALIVE>false</KEEPALIVE>\r\n"
				+ "           <DEFAULTCERTIFICATEID></DEFAULTCERTIFICATEID>\r\n"
				+ "		</GATEWAY>\r\n"
				+ "		<GATEWAY Name='iveriqa'>\r\n"
				+ "           <CLIENTAUTHENTICATION>no</CLIENTAUTHENTICATION>\r\n"
				+ "           <CERTIFICATESOURCE>file</CERTIFICATESOURCE>\r\n"
				+ "           <CERTIFICATEPATH></CERTIFICATEPATH>\r\n"
				+ "           <CERTIFICATEPASSWORD></CERTIFICATEPASSWORD>\r\n"
				+ "			<ADDRESS>portal.qagateway.example</ADDRESS>\r\n"
				+ "			<PATH>/melnoLiaGateway/Gateway.aspx</PATH>\r\n"
				+ "			<KEEPALIVE>true</KEEPALIVE>\r\n"
				+ "           <DEFAULTCERTIFICATEID></DEFAULTCERTIFICATEID>\r\n"
				+ "		</GATEWAY>\r\n"
				+ "	</GATEWAYS>\r\n"
				+ "</XML>";
				
		private const string CrLf = "\r\n";
		/// <summary>
		/// Starts empty, so the first gateway prompt falls back to the configured default gateway.
		/// It is set when the file is first created and again after every gateway prompt.
		/// </summary>
		private string s_Gateway = "";
		/// <summary>
		/// Null or empty means "use the ID stored for the current gateway". It is reloaded whenever
		/// the selected gateway changes.
		/// </summary>
		private string s_CertificateID = null;
		private string s_ApplicationID = null;
		/// <summary>
		/// Stays null until a mode prompt is answered. After that it holds "Test" or "Live" as
		/// normalised by getModeInput and is offered as the next default.
		/// </summary>
		private string s_Mode = null;

		/// <summary>
		/// Holds "yes" or "no". It is refreshed from the stored setting each time
		/// setClientAuthenticationMode runs.
		/// </summary>
		private string s_ClientAuthentication = "no";
		private string s_CertificateSource = null;
		private string s_CertificatePath = null;
		private string s_CertificateFile = null;
		private string s_CertificatePassword = null;

		private List<string> certificateIDsTryingToGeneratePkcs10ThisSession = new List<string>();

		/// <summary>
		/// All of the work happens inside the constructor, so it returns only after the menu exits
		/// or a fatal error occurs. Any exception that escapes file creation or the menu loop is
		/// logged and printed by seriousError rather than rethrown.
		/// </summary>
		public ClientConfig(String[] args)
		{
			try {
				Console.Out.WriteLine("\r\nmelnoLia Client Configuration Utility v {0}", "4.0.2");
				Console.Out.WriteLine("Copyright (c) melnoLia Payment Technologies 2003-2015");
				Console.Out.WriteLine("Dotnet Version {0}", Environment.Version.ToString());

				Console.Out.WriteLine("\r\nInitialising...\r\n");

				// Must run before run(), because the menu actions read gateway settings from this
				// file.
				CreateConfigFileIfDoesntExist();

				Logging.DebugWriteLine("ClientConfig started");
				run();
				Logging.DebugWriteLine("ClientConfig finished");
			}
			catch (Exception e) {
				seriousError(e.Message);
			}
		}

		public void CreateConfigFileIfDoesntExist()
		{
			// Takes the same lock as any other code that locks typeof(CurrentSettings), so the
			// existence check and the write count as one step against that code.
			lock (typeof (CurrentSettings)) {
				if (File.Exists(ConfigSingleton.getConfigFile())) {
					return;
				}

				// The prompt loops until a known gateway name is entered, so the file is never
				// written without a default gateway.
				string defaultGateway = promptForDefaultGateway();
				// set gateway in this class. Required for capture methods.
				s_Gateway = defaultGateway;

				Console.WriteLine("Creating Configuration file at: \r\n" + ConfigSingleton.getConfigFile());
				using (StreamWriter streamWriter = new StreamWriter(ConfigSingleton.getConfigFile())) {
					streamWriter.BaseStream.Seek(0, SeekOrigin.End);
					// Only the placeholder is substituted. For example, choosing host writes
					// <DEFAULTGATEWAY>host</DEFAULTGATEWAY>.
					streamWriter.WriteLine(defaultConfigFileContents.Replace("$DEFAULTGATEWAY$", defaultGateway));
					streamWriter.Flush();
				}
				Console.WriteLine("Configuration file created successfully");
			}
		}

		/// <summary>
		/// Walks the given node and all of its descendants depth-first and upgrades the document in
		/// place; the caller saves it. It appends a DEFAULTGATEWAY element under DEFAULTS, sets the
		/// VERSION and PATH text to the template values, and renames a gateway called rentetec to
		/// ixbezo. It expects DEFAULTS to lack a DEFAULTGATEWAY child, because one is appended on
		/// every call. It also expects every GATEWAY to carry a Name attribute.
		/// </summary>
		public void UpdateXml(XmlDocument doc, XmlNode node, string defaultGateway)
		{
			if (node.Name == "DEFAULTS") {
				XmlElement DEFAULTGATEWAY = doc.CreateElement("DEFAULTGATEWAY");
				DEFAULTGATEWAY.InnerText = defaultGateway;
				node.AppendChild(DEFAULTGATEWAY);
			}
			else if (node.Name == "VERSION") {
				// Assumes that VERSION's first child is its text node. An empty VERSION element
				// would leave node null here.
				node = node.FirstChild;
				node.Value = "2.0";
			}
			else if (node.Name == "GATEWAY") {
				if (node.Attributes["Name"].Value == "rentetec") node.Attributes["Name"].Value = "ixbezo";
			}
			else if (node.Name == "PATH") {
				node = node.FirstChild;
				node.Value = "/melnoLiaGateway/Gateway.aspx";
			}
			// Descends into the children. For VERSION and PATH, node is now the text node, which
			// has no children, so the loop ends at once.
			node = node.FirstChild;
			while (node != null) {
				UpdateXml(doc, node, defaultGateway);
				node = node.NextSibling;
			}
		}

		private string promptForDefaultGateway()
		{
			string site;

			while (true) {
				Console.Out.WriteLine("Please enter your default Gateway:");
				Console.Out.WriteLine("   ixbezo");
				Console.Out.WriteLine("   host");
				Console.Out.WriteLine("   iveriqa");

				site = getInput("Gateway");

				// "dev" is accepted although it is not listed. Empty input never reaches this
				// check, because getInput with no default keeps re-prompting.
				if ((site == "ixbezo") || (site == "host") || (site == "dev") || (site == "iveriqa")) {
					return site;
				}

				Console.Out.WriteLine("Invalid entry!");
				Console.Out.WriteLine("");
			}
		}

		/// <summary>
		/// Runs the main menu until X or x is entered. The default choice advances through the
		/// menu. On first entry it is 1. After choosing 3 it becomes 4, and after 5 it becomes A.
		/// After A or any other entry it repeats the last choice, so pressing Enter repeats that
		/// action. An exception from any action is printed by displayError and the loop continues.
		/// </summary>
		private void run()
		{
			string choice = "";
			string defaultChoice = "";
			while (!choice.ToUpper().Equals("X")) {
				try
				{
					if (choice == "")
						defaultChoice = "1";
					else if ((choice == "1") || (choice == "0"))
						defaultChoice = "2";
					else if ((choice == "2") || (choice == "0"))
						defaultChoice = "3";
					else if ((choice == "3") || (choice == "0"))
						defaultChoice = "4";
					else if ((choice == "4") || (choice == "0"))
						defaultChoice = "5";
					else if ((choice == "5") || (choice == "0"))
						defaultChoice = "A";
					else
						defaultChoice = choice;

					Console.Out.WriteLine("\r\nMenu");
					Console.Out.WriteLine("----");
					Console.Out.WriteLine("1. Capture Default CertificateID");
					Console.Out.WriteLine("2. Set Client Authentication");
					Console.Out.WriteLine("3. ApplicationID Ping melnoLia Gateway");
					Console.Out.WriteLine("4. Perform 1c Transaction");
					Console.Out.WriteLine("5. Show melnoLia Client Home Location");
					Console.Out.WriteLine("A. Get Track2 Session Key");
					Console.Out.WriteLine("X. Exit\r\n");

					choice = getInput("Choice", defaultChoice);
					// Options 1 and 4 are compared exactly and the others after ToUpper. Digits
					// are unaffected by ToUpper, while a lowercase a still selects A.
					if (choice.Equals("1"))
						captureDefaultCertificateID();
					else if (choice.ToUpper().Equals("2"))
						setClientAuthenticationMode();
					else if (choice.ToUpper().Equals("3"))
						applicationIdPingGateway();	
					else if (choice.Equals("4"))
						doTransaction();
					else if (choice.ToUpper().Equals("5"))
						showClientHomeLocation();
					else if (choice.ToUpper().Equals("A"))
						getTrack2SessionKey();
					else if (choice.ToUpper().Equals("X"))
						Console.Out.WriteLine("Exit.");
					else
						Console.Out.WriteLine("Invalid option!");
				}
				catch (Exception e)
				{
					displayError(e);
				}
			}
		}

		private void showClientHomeLocation()
		{
			Console.WriteLine("");
			// VersionHelper.APPDIR is also the fallback directory offered by getCertificatePath.
			Console.WriteLine("The melnoLia Client Home location is: . . .\r\n\r\n" + VersionHelper.APPDIR);
		}

		/// <summary>
		/// Enables or disables client authentication for a chosen gateway. Choosing Yes leads to a
		/// certificate source. For File, the path, file name and password are collected, confirmed
		/// and test-imported, and then all four settings are saved. For Certificate Store, the
		/// source is saved, and if the gateway has no stored certificate ID, one is asked for and
		/// saved as the default. The authentication flag is set to yes only after the source loop
		/// ends without x. Any answer other than 1 at the first prompt disables client
		/// authentication.
		/// </summary>
		private void setClientAuthenticationMode()
		{
			string input = "";

			Console.WriteLine();
			// This always leaves s_Gateway holding a string, because getInput never returns null
			// here.
			getInputGateway("Gateway");

            if (s_Gateway != null)
			{
				CurrentSettings.getGateway(s_Gateway);

				try
				{
					Console.WriteLine("\r\nEnable Client Authentication");
					Console.WriteLine("----------------------------");
					Console.WriteLine("1. Yes");
					Console.WriteLine("2. No");
					Console.WriteLine("X. Exit\r\n");

					//get the previous ClientAuthentication mode
					s_ClientAuthentication = CurrentSettings.getClientAuthentication(s_Gateway);

					//if getClientAuthentication does not return a value set the default to NO
					if (String.IsNullOrEmpty(s_ClientAuthentication))
						s_ClientAuthentication = "no";

					//set as default
					input = getInput("Choice", (s_ClientAuthentication.ToUpper().Equals("YES") ? "1" : "2"));
					// Every branch ends in break, so the body runs at most once. Typing x at the
					// first prompt skips it entirely.
					while (!input.ToLower().Equals("x"))
					{
						//Set Client Certificate authentication
						if (input.Equals("1"))
						{
							Console.WriteLine("\r\nCertificate Source");
							Console.WriteLine("----------------------------");
							Console.WriteLine("1. File");
							Console.WriteLine("2. Certificate Store");
							Console.WriteLine("X. Exit\r\n");

							//get the certificate source mode
							s_CertificateSource = CurrentSettings.getCertificateSource(s_Gateway);

							//if getCertificateSource does not return a value set the default to Certificate Store
							if (String.IsNullOrEmpty(s_CertificateSource))
								s_CertificateSource = "certificatestore";

							//set as default
							input = getInput("Choice", (s_CertificateSource.ToUpper().Equals("FILE") ? "1" : "2"));
							// Repeats when a confirmation is answered N, which re-asks the same
							// fields with the last values as defaults, or after an invalid choice.
							while (!input.ToLower().Equals("x"))
							{
								if (input.Equals("1"))
								{
									s_CertificateSource = "file";
									getCertificatePath();
									getCertificateFile();
									getCertificatePassword();

									Console.WriteLine("\r\nVerify information\r\n");
									Console.WriteLine("     Certificate Source : " + s_CertificateSource);
									Console.WriteLine("       Certificate Path : " + s_CertificatePath);
									Console.WriteLine("       Certificate File : " + s_CertificateFile);
									Console.WriteLine("   Certificate Password : " + s_CertificatePassword + CrLf);

									//Check with the user if the information was correctly entered
									if (getYNInput("Is this information correct ", "Y"))
									{
										// Runs before anything is saved. If the import throws, the
										// exception reaches the catch below, and none of the four
										// certificate settings are written.
										validateCertificate();

										// Save modified settings
										CurrentSettings.setCertificateSource(s_Gateway, s_CertificateSource);
										CurrentSettings.setCertificatePath(s_Gateway, s_CertificatePath);
										CurrentSettings.setCertificateFile(s_Gateway, s_CertificateFile);
										CurrentSettings.setCertificatePassword(s_Gateway, s_CertificatePassword);
										// Leaves the source loop with input still "1", so the x
										// check below falls through and client authentication is
										// enabled.
										break;
									}
								}
								else if (input.Equals("2"))
								{
									s_CertificateSource = "certificatestore";
									// Save modified settings
									CurrentSettings.setCertificateSource(s_Gateway, s_CertificateSource);

									// An ID that is already stored skips the prompt and ends the
									// source loop at once.
									s_CertificateID = CurrentSettings.getCertificateID(s_Gateway);
									if (String.IsNullOrEmpty(s_CertificateID)) {
										getInputCertificate("Certificate Id");

										Console.WriteLine("\r\nVerify information\r\n");
										Console.WriteLine("                Gateway : " + s_Gateway);
										Console.WriteLine("     Certificate Source : " + s_CertificateSource);
										Console.WriteLine("            Certificate : " + s_CertificateID + CrLf);

										// Check with the user if the information was correctly entered
										if (getYNInput("Is this information correct ", "Y")) {
											checkCertificateExists();
											CurrentSettings.setGatewayDefaultCertificateID(s_Gateway, s_CertificateID);
											break;
										}
									} else {
										break;
									}
								}
								else
								{
									Console.WriteLine("Invalid option!");
									// Re-prompts without a default. Typing x here leaves the loop
									// and is handled by the check below.
									input = getInput("Choice");
								}
							} // end of while (source

							// Leaving with x keeps the client-authentication flag unchanged. A
							// certificate-store choice may already have saved the source before
							// that point.
							if (input.ToLower().Equals("x"))
								break;

							s_ClientAuthentication = "yes";
							// Save modified settings
							CurrentSettings.setClientAuthentication(s_Gateway, s_ClientAuthentication);

							Console.WriteLine("\r\nClient Authentication Enabled");

							break;
						}
						// Disable Client Certificate authentication
						else
						{
							// Reached for any first answer except 1 or x, including a mistyped
							// value.
							s_ClientAuthentication = "no";
							// Save modified settings
							CurrentSettings.setClientAuthentication(s_Gateway, s_ClientAuthentication);

							Console.WriteLine("\r\nClient Authentication Disabled");
							break;
						}
					}
				}
				catch (Exception e)
				{
					displayError(e);
				}
			}
		}

		/// <summary>
		/// Loads the PKCS#12 file at s_CertificatePath plus s_CertificateFile with the entered
		/// password into the machine key set. It returns silently on success and throws if the file
		/// cannot be read or the password is wrong, which is how the caller stops before saving.
		/// </summary>
		private void validateCertificate()
		{
			X509Certificate2Collection certCol = new X509Certificate2Collection();
			certCol.Import(Path.Combine(s_CertificatePath, s_CertificateFile), s_CertificatePassword, X509KeyStorageFlags.MachineKeySet);
		}

        /// <summary>
        /// Looks in the local machine's personal store for certificates whose subject name matches
        /// s_CertificateID. Passing false includes certificates that are expired or untrusted in
        /// the match.
        /// </summary>
        private void checkCertificateExists()
        {
            X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            certStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certCol = certStore.Certificates.Find(X509FindType.FindBySubjectName, s_CertificateID, false);
        }

		/// <summary>
		/// The stored path is offered as the default, or VersionHelper.APPDIR when none is stored.
		/// The method loops until the entered path is an existing directory. The result is left in
		/// s_CertificatePath, which getCertificateFile relies on.
		/// </summary>
		private string getCertificatePath()
		{
			s_CertificatePath = CurrentSettings.getCertificatePath(s_Gateway);
			if (s_CertificatePath == null || s_CertificatePath.Trim().Equals(""))
				s_CertificatePath = VersionHelper.APPDIR;

			while (true)
			{
				s_CertificatePath = getInput("\r\nSet Certificate Path", s_CertificatePath);

				if (s_CertificatePath.Length == 0)
				{
					Console.WriteLine("\r\n\"" + s_CertificatePath + "\" is not a valid Certificate Path. Please re-enter it.");
					continue;
				}
				if (!Directory.Exists(s_CertificatePath))
				{
					Console.WriteLine("\r\n\"" + s_CertificatePath + "\" does not exists. Please re-enter it.");
					continue;
				}

				break;
			}

			return s_CertificatePath;
		}

		/// <summary>
		/// Must run after getCertificatePath, because the file is looked up relative to
		/// s_CertificatePath. A missing stored name becomes "", which getInput treats as no
		/// default, so pressing Enter just re-prompts.
		/// </summary>
		private string getCertificateFile()
		{
			s_CertificateFile = CurrentSettings.getCertificateFile(s_Gateway);
			if (s_CertificateFile == null)
				s_CertificateFile = "";

			while (true)
			{
				s_CertificateFile = getInput("\r\nSet Certificate File", s_CertificateFile);

				if (s_CertificateFile.Length == 0)
				{
					Console.WriteLine("\r\n\"" + s_CertificateFile + "\" is not a valid Certificate File. Please re-enter it.");
					continue;
				}
				if (!File.Exists(Path.Combine(s_CertificatePath, s_CertificateFile)))
				{
					Console.WriteLine("\r\n\"" + s_CertificateFile + "\" does not exists. Please re-enter it.");
					continue;
				}

				break;
			}

			return s_CertificateFile;
		}

		/// <summary>
		/// Offers the stored password as the default and will not accept an empty value. With no
		/// stored password, getInput itself keeps re-prompting until something is typed.
		/// </summary>
		private string getCertificatePassword()
		{
			s_CertificatePassword = CurrentSettings.getCertificatePassword(s_Gateway);
			if (s_CertificatePassword == null)
				s_CertificatePassword = "";

			do {
				s_CertificatePassword = getInput("\r\nSet Certificate Password", s_CertificatePassword);

				if (s_CertificatePassword.Length == 0)
					Console.WriteLine("\r\n \"" + s_CertificatePassword + "\" is not a valid Certificate Password. Please re-enter it.");
			} while (String.IsNullOrEmpty(s_CertificatePassword));

			return s_CertificatePassword;
		}

		/// <summary>
		/// Fetches a Track2 session key for the chosen gateway and mode, with the mode defaulting
		/// to Live. Errors from the request are printed here and do not use the UNSUCCESFUL banner.
		/// Typing x at the mode prompt throws out to the menu loop.
		/// </summary>
		private void getTrack2SessionKey()
		{
			getInputGateway("Gateway");

			s_Mode = String.IsNullOrEmpty(s_Mode) ? "Live" : s_Mode;
			s_Mode = getModeInput(s_Mode);

			Console.Out.WriteLine("\r\nGetting " + s_Mode + " Track2 Session Key. Please wait . . .");
			try
			{
				Enterprise tx = new Enterprise();
				tx.Gateway = s_Gateway;
				string track2SessionKey = tx.getTrack2SessionKey(s_Mode);
				Console.Out.WriteLine("\r\nTrack2 Session Key obtained succesfully");
				Console.Out.WriteLine("       " + track2SessionKey);
				}
			catch (Exception e)
			{
				Console.Out.WriteLine(CrLf + e.Message + CrLf);
			}
		}

		/// <summary>
		/// Reads one console line and applies the default and length rules. An empty line returns
		/// the default when there is one, and otherwise re-prompts. A positive maxLength rejects
		/// longer input; for example, with maxLength 5, "abcdef" is refused and asked again, while
		/// -1 disables the check.
		/// </summary>
		private string getInput(string prompt, string defaultValue, int maxLength)
		{
			string input = "";
			bool retry = true;

			if (defaultValue != null)
			{
				// An empty default is turned into null, so no [..] hint is shown and empty input
				// is re-prompted instead of being accepted.
				defaultValue = defaultValue.Equals("") ? null : defaultValue;
			}
			try
			{
				while (retry)
				{
					retry = false;

					Console.Out.Write(prompt + ((defaultValue != null && !defaultValue.Equals("")) ? " [" + defaultValue + "]" : "") + " : ");
					input = Console.ReadLine();

					if (maxLength > 0 && maxLength < input.Length)
					{
						Console.Out.WriteLine("  The entered value is too long. The maximum number of characters allowed is " + maxLength + ".\r\n");
						retry = true;
					}
					else if (input.Equals("") && defaultValue == null)
					{
						retry = true;
					}
				}

				if (input.Equals("") && defaultValue != null)
				{
					input = defaultValue;
				}
			}
			catch (IOException e)
			{
				// An IOException is logged and printed, and whatever was last read is returned.
				seriousError("Could not read input: " + e.Message);
			}

			return input;
		}
		
		private string getInput(string prompt, string defaultValue)
		{
			return getInput(prompt, defaultValue, -1);
		}

		private string getInput(string prompt, int maxlength)
		{
			return getInput(prompt, null, maxlength);
		}

		private string getInput(string prompt)
		{
			return getInput(prompt, null, -1);
		}

        private string getGuidInput(string name, string text)
		{
			return getGuidInput(name, text, "");
		}

		/// <summary>
		/// Loops until validateInput accepts a GUID and returns it converted through
		/// GuidUtils.Text, so both 36-character bare and 38-character braced input end up in one
		/// textual form.
		/// </summary>
		private string getGuidInput(string name, string text, string defaultValue)
		{
			string guidInput;

            while (!validateInput(guidInput = getInput(text, defaultValue), InputType.Guid))
            {
                Console.Out.WriteLine("  \"" + guidInput + "\" is not a valid " + name + ". Please re-enter it.");
                Console.Out.WriteLine("  (Correct format is '{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}',");
                Console.Out.WriteLine("   where x is [0-9][a-f][A-F]). \r\n");
				// Clears the default after a rejection. Otherwise an invalid stored value would be
				// offered again and resubmitted by pressing Enter.
				defaultValue = "";
			}

			return GuidUtils.Text(new Guid(guidInput));
		}

		private string getModeInput()
		{
			return getModeInput("");
		}

		/// <summary>
		/// Accepts test or live in any letter case and returns "Test" or "Live". That matters
		/// because doTransaction compares s_Mode with "Test" exactly.
		/// </summary>
		private string getModeInput(string defaultValue)
		{
			string modeInput;

			while (!validateInput(modeInput = getInput("Mode", defaultValue), InputType.Mode))
			{
				Console.Out.WriteLine("  Please enter 'Test' or 'Live'");
				defaultValue = "";
			}
			if (modeInput.ToLower() == "test")
				return "Test";
			else if (modeInput.ToLower() == "live")
				return "Live";
			else
				return modeInput;
		}

		public bool getYNInput(string prompt)
		{
			return getYNInput(prompt, "");
		}

		/// <summary>
		/// Adds "? (Y/N)" to the prompt and accepts only a single Y or N in either case. It returns
		/// true for Y.
		/// </summary>
		public bool getYNInput(string prompt, string defaultValue)
		{
			string ynInput;

			while (!validateInput(ynInput = getInput(prompt + "? (Y/N)", defaultValue), InputType.YN))
			{
				Console.Out.WriteLine("  Please enter 'Y' or 'N'");
				defaultValue = "";
			}

			return (ynInput.ToUpper().Equals("Y"));
		}

		/// <summary>
		/// The x check comes before the type switch, so x aborts every validated prompt by throwing
		/// ApplicationException, which the calling action's catch handles.
		/// </summary>
		private bool validateInput(string input, InputType inputType)
		{
			if (input.Equals("x", StringComparison.InvariantCultureIgnoreCase))
				throw new ApplicationException("Request to exit received");

			bool valid = false;
			int intInput;

			switch (inputType)
			{
				case InputType.Email:
					try
					{
						intInput = input.IndexOf(".", input.IndexOf("@"));
						if (intInput != -1)
						{
							valid = true;
						}
					}
					catch (ArgumentOutOfRangeException) { }
					break;
				case InputType.Integer:
					try
					{
						// Non-numeric text raises FormatException, which leaves valid false.
						intInput = int.Parse(input);
						valid = true;
					}
					catch (FormatException) { }
					break;
				case InputType.Guid:
					// The value is lowercased, and a 36-character value is wrapped in braces. The
					// value then needs 38 characters, with hex digits or '-' inside the braces and
					// hyphens at positions 9, 14, 19 and 24, which is the 8-4-4-4-12 grouping.
					string inputLC = input.ToLower();
					if (inputLC.Length == 36)
						inputLC = "{" + inputLC + "}";

					if (inputLC.StartsWith("{") && inputLC.EndsWith("}") && inputLC.Length == 38)
					{
						valid = true;
						char c;
						for (int i = 1; i < 37 & valid; i++)
						{
							c = inputLC[i];
							if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && c != '-')
							{
								valid = false;
							}
						}
						if (valid)
						{
							if (!(inputLC[9] == '-' && inputLC[14] == '-' &&
								inputLC[19] == '-') || !(inputLC[24] == '-'))
							{
								valid = false;
							}
						}
					}
					break;
				case InputType.YN:
					// Only a single character passes, so "yes" is rejected.
					if (input.Length == 1 && (input.ToLower() == "n" || input.ToLower() == "y")) valid = true;
					break;
				case InputType.Mode:
					if (input.ToLower() == "test" || input.ToLower() == "live") valid = true;
					break;
			}

			return valid;
		}

		/// <summary>
		/// Prints the UNSUCCESFUL banner with the exception's message and source, but no stack
		/// trace.
		/// </summary>
		private void displayError(Exception error)
		{
			Console.Out.WriteLine("\r\nUNSUCCESFUL");
			Console.Out.WriteLine(error.Message);
			Console.Out.WriteLine("Source: " + error.Source);
		}

        /// <summary>
        /// Writes the message to the log through Logging and also prints it to the console.
        /// </summary>
        private void seriousError(string error)
        {
            Logging.ErrorWriteLine(error);
			Console.Out.WriteLine("\r\nError: \r\n" + error + CrLf);
        }
		
		/// <summary>
		/// Prints the gateway address and port 443 along with ways to check connectivity by hand,
		/// then waits for Enter.
		/// </summary>
		private void networkPingGateway()
		{
			Console.Out.WriteLine("\r\nNetwork connectivity to melnoLia Gateway\r\n");
			getInputGateway("Gateway");

			string gatewayAddress = CurrentSettings.getGatewayAddress(s_Gateway);

			Console.Out.WriteLine("");
			Console.Out.WriteLine("URL: " + gatewayAddress);
			Console.Out.WriteLine("Port: 443");
			Console.Out.WriteLine("");
			Console.Out.WriteLine("Some melnoLia Gateways disallow network pings (ICMP packets).");
			Console.Out.WriteLine("Therefore a network ping should not be used to test");
			Console.Out.WriteLine("network connectivity to the melnoLia Gateway.");
			Console.Out.WriteLine("");
			Console.Out.WriteLine("Network connectivity can be tested by any of the following methods:");
			Console.Out.WriteLine("a) Open a browser and navigate to: '" + CurrentSettings.RequestURI(s_Gateway, "") + "'");
			Console.Out.WriteLine("b) Open a command prompt and type: 'telnet " + gatewayAddress + " 443'");
			Console.Out.WriteLine("    (Note that telnet.exe is not installed by default on Windows Vista)");
			Console.Out.WriteLine("d) Select option 4 'ApplicationID Ping melnoLia Gateway'");
			Console.Out.WriteLine("");
			Console.Out.WriteLine("Press <Enter> to continue");
			Console.ReadLine();
		}

		/// <summary>
		/// Asks for a gateway and a certificate ID, shows both for confirmation with Y as the
		/// default, and then hands off to CheckGatewayDefaultCertificateId to decide whether to
		/// store the ID.
		/// </summary>
		private void captureDefaultCertificateID()
		{
			getInputGateway("Gateway");

			getInputCertificate("Certificate Id");

			Console.WriteLine("\r\nVerify information\r\n");
			Console.WriteLine("Gateway : " + s_Gateway);
			Console.WriteLine("Certificate : " + s_CertificateID + CrLf);

			// Check with the user if the information was correctly entered
			if ( !getYNInput("Is this information correct ", "Y") ) {
				Console.WriteLine("Default gateway CertificateID has not been changed");
			} else
				CheckGatewayDefaultCertificateId(s_Gateway);
		}

		/// <summary>
		/// Does nothing when no certificate ID is held. If the gateway has no stored default, the
		/// ID is saved without asking. If the stored default differs, it is shown and replaced only
		/// when the user confirms. An equal ID leaves the setting untouched. The read uses the
		/// gateway parameter and the write uses s_Gateway; captureDefaultCertificateID passes
		/// s_Gateway, so both refer to the same gateway. Errors are printed rather than thrown.
		/// </summary>
		public void CheckGatewayDefaultCertificateId(string gateway)
		{
			try {
				if (String.IsNullOrEmpty(s_CertificateID))
					return;

				Guid certificateIDFromSettings = CurrentSettings.getGatewayDefaultCertificateID(gateway);

				if (GuidUtils.IsEmpty(certificateIDFromSettings)) {
					CurrentSettings.setGatewayDefaultCertificateID(gateway, s_CertificateID);
					Console.WriteLine("\r\nDefault CertificateID set to " + s_CertificateID);
				} else if (certificateIDFromSettings != GuidUtils.Guid(s_CertificateID, "CertificateID")) {
					if (!GuidUtils.IsEmpty(certificateIDFromSettings))
						Console.WriteLine("\r\nThe current " + gateway + " default CertificateID is:\r\n          " +
							GuidUtils.Text(certificateIDFromSettings));
					if (!getYNInput("Do you want to make it " + s_CertificateID)) {
						Console.WriteLine("\r\nDefault gateway CertificateID has not been changed");
						return;
					}
					CurrentSettings.setGatewayDefaultCertificateID(s_Gateway, s_CertificateID);
					Console.WriteLine("\r\nDefault CertificateID changed to " + s_CertificateID);
				}
			} catch (Exception e) {
				Console.WriteLine("Error: " + e.Message);
			}
		}
		
		private string getApplicationID()
		{
			// The previous ApplicationID is offered as the default. While it is still null, an
			// entry is required.
			return this.getGuidInput("ApplicationID", "ApplicationID", s_ApplicationID);
		}
		
		/// <summary>
		/// Sends a ping for the chosen gateway, certificate, ApplicationID and mode, with the mode
		/// defaulting to Live. Setting ThrowResultException makes a failed ping surface as a
		/// ResultException, whose code, source and description are printed here. Other exceptions
		/// reach the menu's displayError.
		/// </summary>
		private void applicationIdPingGateway()
		{
			Console.Out.WriteLine("\r\nApplicationID Ping melnoLia Gateway\r\n");

			Enterprise tx = new Enterprise();

			getInputGateway("Gateway to ApplicationID Ping");

			getInputCertificate("Certificate Id");

			s_ApplicationID = getApplicationID();

			s_Mode = s_Mode == null ? "Live" : s_Mode;
			s_Mode = getModeInput(s_Mode);

			Console.Out.WriteLine("\r\nPerforming ApplicationID Gateway Ping. Please wait . . .");
			try
			{
				tx.ResultExceptionAction = ResultExceptionAction.ThrowResultException;
				tx.Gateway = s_Gateway;
 				tx.CertificateID = s_CertificateID;
				tx.ping(s_ApplicationID, s_Mode);
				tx.execute();
				Console.Out.WriteLine("\r\nThe ApplicationID Gateway Ping was successful");
			}
			catch (ResultException e)
			{
				Console.Out.WriteLine("\r\nThe ApplicationID Gateway Ping was unsuccesful:");
				Console.Out.WriteLine("         Code : " + e.Code);
				Console.Out.WriteLine("       Source : " + e.Source);
				Console.Out.WriteLine("  Description : " + e.Description + CrLf);
			}
		}

		private void getInputGateway(string text)
		{
			// The default offered is the gateway last used in this session, or the configured
			// default when none has been used yet.
			string defaultGateway = CurrentSettings.getGateway(null);
			string previousGateway = String.IsNullOrEmpty(s_Gateway) ? defaultGateway : s_Gateway;
			string gateway = getInput(text, previousGateway);

			// Switching gateways reloads the certificate ID stored for the new gateway, discarding
			// any ID typed for the old one. For example, moving from host to ixbezo loads ixbezo's
			// stored ID.
			if (gateway != s_Gateway)
				s_CertificateID = getGatewayCertificate(gateway, "");

            s_Gateway = gateway;
		}

		private void getInputCertificate(string text)
		{
			// The default offered is the current s_CertificateID, or the ID stored for s_Gateway
			// when none is held.
			s_CertificateID = getGuidInput("Certificate", text, getGatewayCertificate(s_Gateway, s_CertificateID));
		}

		private string getGatewayCertificate(string gateway, string certificate)
		{
			// An explicit certificate wins, and the stored ID is used only when none is given.
			if (String.IsNullOrEmpty(certificate))
			{
				return CurrentSettings.getCertificateID(gateway);
			}
			else
			{
				return certificate;
			}
		}

		/// <summary>
		/// Sends a trial debit of amount 1 with a timestamped merchant reference. Test mode
		/// prefills sample card details, while any other mode requires them to be typed. Because
		/// s_Mode can still be null here, the mode prompt may have no default. The currency default
		/// of "" counts as no default, so a currency must be entered.
		/// </summary>
		private void doTransaction()
		{
			Console.WriteLine("\r\nPerform 1c Transaction");

			// The timestamp runs to milliseconds, adding 17 digits to the prefix.
			string merchantReference = "melnoLiaTrail" + DateTime.Now.ToString("yyyyMMddHHmmssfff");
			string amount = "1";

			Enterprise tx = new Enterprise();

			getInputGateway("Gateway");

			getInputCertificate("Certificate Id");

            s_ApplicationID = getApplicationID();

			s_Mode = getModeInput(s_Mode);
			string CCNumber;
			string ExpiryDate;
			if (s_Mode == "Test")
			{
				CCNumber = getInput("Credit Card Number", "4242424242424242");
				ExpiryDate = getInput("Expiry Date (MMYYYY)", "052025");
			}
			else
			{
				CCNumber = getInput("Credit Card Number");
				ExpiryDate = getInput("Expiry Date (MMYYYY)");
			}
			string currency = getInput("Currency", "");

			ResultStatus result;
			Console.Out.WriteLine("\r\nPerforming Trial Transaction. Please wait . . .");
			try
			{
				tx.Gateway = s_Gateway;
				tx.CertificateID = s_CertificateID;

				tx.prepare("Transaction", "Debit", s_ApplicationID, s_Mode);
				tx.setAttribute("Trial", "True");
				tx.setTag("MerchantReference", merchantReference);
				tx.setTag("Amount", amount);
				tx.setTag("CCNumber", CCNumber);
				tx.setTag("ExpiryDate", ExpiryDate);
				tx.setTag("Currency", currency);
				tx.closeElement();

				result = tx.execute();
				// Only ResultStatus.Error is reported as a failure, with the result properties.
				// Every other status prints the reply attributes and tags as a success.
				if (result == ResultStatus.Error)
				{
					Console.Out.WriteLine("\r\nThe transaction was not successful :");
					Console.Out.WriteLine("  Return value : " + result);
					Console.Out.WriteLine("          Code : " + tx.ResultCode);
					Console.Out.WriteLine("        Source : " + tx.ResultSource);
					Console.Out.WriteLine("   Description : " + tx.ResultDescription + CrLf);
				}
				else
				{
					Console.Out.WriteLine("\r\nThe transaction was processed successfully :");

					Console.Out.WriteLine("          Request ID : " + tx.getAttribute("RequestID"));
					Console.Out.WriteLine("      Application ID : " + tx.getAttribute("ApplicationID"));
					Console.Out.WriteLine("                Mode : " + tx.getAttribute("Mode"));

					Console.Out.WriteLine("       Acquirer Date : " + tx.getTag("AcquirerDate"));
					Console.Out.WriteLine("  Acquirer Reference : " + tx.getTag("AcquirerReference"));
					Console.Out.WriteLine("       Acquirer Time : " + tx.getTag("AcquirerTime"));
					Console.Out.WriteLine("              Amount : " + tx.getTag("Amount"));
					Console.Out.WriteLine("  Authorisation Code : " + tx.getTag("AuthorisationCode"));
					Console.Out.WriteLine("     Recon Reference : " + tx.getTag("ReconReference"));
					Console.Out.WriteLine("            Terminal : " + tx.getTag("Terminal"));
					Console.Out.WriteLine("   Transaction Index : " + tx.getTag("TransactionIndex"));
				}
			}
			catch (ResultException e)
			{
				Console.Out.WriteLine("\r\nAn exception occurred while processing the transaction :");
				Console.Out.WriteLine("         Code : " + e.Code);
				Console.Out.WriteLine("       Source : " + e.Source);
				Console.Out.WriteLine("  Description : " + e.Description + CrLf);
			}
		}

		private void showConfigFileLocation()
		{
			Console.WriteLine("\r\nThe configuration file location is: . . .");
			// The path printed comes from CurrentSettings.getConfigFilePath.
			Console.WriteLine(CurrentSettings.getConfigFilePath());
		}
	}
}
