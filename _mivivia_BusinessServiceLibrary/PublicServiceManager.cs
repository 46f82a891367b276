/*
 * Talks to a remote WCF service in two phases. First it registers this connector, sending the
 * database details from the cached DBC record and parsing the XML reply into a Result. Then it
 * runs a polling loop that fetches an operation item, runs it through MakeOprXml and hands the
 * result back on the next poll. CreateDNSServiceProxy builds every client proxy against the IISUrl
 * in the DBC record, and the loop swaps in a fresh proxy every 15 seconds.
 */
using System;
using System.Text;
using System.Xml;
using _mivivia_BusinessServiceLibrary.ServiceReference;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Threading;
using System.Net.Security;

namespace _mivivia_BusinessServiceLibrary
{
	internal class PublicServiceManager
	{
		/// <summary>
		/// Open and close use this value; send and receive use it plus 5, giving 65 seconds.
		/// </summary>
		private const int cnDNSServiceProxyTimeOut = 60; //seconds

		public static void RegisterIBusinessConnector(ServiceManager serviceManager)
		{
			I_mivivia_DNSClient DNSServiceProxy = null;
			try
			{
				DNSServiceProxy = CreateDNSServiceProxy();
				// Uses the defaults, so a missing file or an empty required attribute throws here.
				// Otherwise it returns the cached record.
				TDBCRec DBCRec = ConfigurationManager.LoadDbcRec();
				string iBusinessVersion = GetiBusinessVersion();
				string Response = DNSServiceProxy.RegisterIBusinessConnector(DBCRec.ServerName, DBCRec.DataBaseName, DBCRec.SourceType, DBCRec.SourceIdent, DBCRec.Identifier, DBCRec.AdminEmail, DBCRec.IISUrl, Environment.MachineName, iBusinessVersion);
				// A reply that is not the expected XML comes back with Success false rather than
				// throwing.
				Result Response2Result = XmlToResult(Response);
				if (Response2Result.Success)
				{ serviceManager.LogDiagnosticInformation(); } //Write diagnostic record to EventLog service stream
				else
				{
					// Only the first line of the server message becomes the exception text.
					string ErrorMessage = CommonUtils.GetErrorMessageFirstLine(Response2Result.Message);
					throw new Exception(ErrorMessage);
				} //Success
			}
			catch (Exception ex)
			{
				serviceManager.LogError(ex.Message);
				// The message is logged, then the exception is rethrown so the caller still sees
				// the failure.
				throw ex;
			}
			finally
			{
				// The proxy is closed on both success and failure.
				if (DNSServiceProxy != null) { DNSServiceProxy.Close(); }
			}
		} //RegisterIBusinessConnector

		public static string GetiBusinessVersion()
		{
			MakeOprXml makeOprXml = new MakeOprXml();
			return makeOprXml.GetiBusinessVersion();
		} //GetiBusinessVersion

		/// <summary>
		/// Runs until the thread ends. It returns only if the first proxy creation fails, because
		/// later errors are caught and the loop goes on.
		/// </summary>
		public static void MakeOprTunel(ServiceManager serviceManager)
		{
			I_mivivia_DNSClient DNSServiceProxy = null;
			try
			{
				// The item carries the previous operation's result back to the server on the next
				// check; null means there is nothing to report.
				uMakeOprTunelUtilsMakeOprTunelItem MakeOprTunelItem = null;
				string PreviousOperationInput = "";
				// This is the interval after which the proxy is replaced.
				TimeSpan tSpan = TimeSpan.FromSeconds(15);
				DateTime tStart = DateTime.Now;
				bool CheckServiceInvoked = false;

				try
				{
					DNSServiceProxy = CreateDNSServiceProxy();

					while (true)
					{
						try
						{
							//This service operation returns null if there are no tasks to execute
							MakeOprTunelItem = DNSServiceProxy.MakeOprTunelCheck(ConfigurationManager.LoadDbcRec().SourceIdent, ConfigurationManager.LoadDbcRec().SourceType, MakeOprTunelItem);
							// Logs once per run of this method, not once per poll.
							if (!CheckServiceInvoked)
							{
								serviceManager.LogMessage("First invoke of DNS service [MakeOprTunelCheck] method completed succesfully");
								CheckServiceInvoked = true;
							} //if (!CheckServiceInvoked)
							if (MakeOprTunelItem != null)
							{
								PreviousOperationInput = MakeOprTunelItem.OperatrionInput;
								MakeOprXml makeOprXml = new MakeOprXml();
								// The result is stored on the item and reaches the server on the
								// next MakeOprTunelCheck call.
								MakeOprTunelItem.OperatrionResult = makeOprXml.MakeOprXmlMethode(MakeOprTunelItem.OperatrionName, MakeOprTunelItem.OperatrionInput);
							} //if(MakeOprTunelItem != null)
							// The pause is skipped when an exception occurs, so after a failure
							// the next poll follows at once.
							Thread.Sleep(50);
						}
						catch (Exception ex)
						{
							// MakeOprTunelItem keeps its last value, so a failed check resends the
							// same item.
							serviceManager.LogError(ex.Message);
						}

						if (tSpan < DateTime.Now - tStart)
						{
							// Close errors are ignored because the old channel may already be
							// faulted.
							try { if (DNSServiceProxy != null) { DNSServiceProxy.Close(); } }
							catch { };
							bool ConnectionErrorOccured = false;
							// Retries every 100 ms, with no limit, until a new proxy is created.
							do
							{
								try
								{
									ConnectionErrorOccured = false;
									DNSServiceProxy = null;
									DNSServiceProxy = CreateDNSServiceProxy();

								}
								catch
								{
									ConnectionErrorOccured = true;
									Thread.Sleep(100);
								}
							}
							while (ConnectionErrorOccured);
							// The timer restarts only once a new proxy exists.
							tStart = DateTime.Now;
						}
					}
				}
				catch (Exception ex)
				{
					serviceManager.LogError(ex.Message);
				}
			}
			finally
			{
				//Close DNS proxy service
				if (DNSServiceProxy != null) { DNSServiceProxy.Close(); }
			} //finally
		} //MakeOprTunel

		/// <summary>
		/// Builds a basic HTTP binding with transport security and no client credential, pointing
		/// at the IISUrl from the DBC record.
		/// </summary>
		private static I_mivivia_DNSClient CreateDNSServiceProxy()
		{
			//Create DNS service proxy
			BasicHttpBinding WcfBinding = new BasicHttpBinding();
			WcfBinding.Name = "CustomBinding_I_mivivia_DNS";
			WcfBinding.CloseTimeout = TimeSpan.FromSeconds(cnDNSServiceProxyTimeOut);
			WcfBinding.OpenTimeout = TimeSpan.FromSeconds(cnDNSServiceProxyTimeOut);
			WcfBinding.ReceiveTimeout = TimeSpan.FromSeconds(cnDNSServiceProxyTimeOut + 5);
			WcfBinding.SendTimeout = TimeSpan.FromSeconds(cnDNSServiceProxyTimeOut + 5);
			WcfBinding.AllowCookies = false;
			WcfBinding.BypassProxyOnLocal = false;
			WcfBinding.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
			// Replies are capped at 64 KiB; larger messages fail to be received.
			WcfBinding.MaxBufferSize = 65536;
			WcfBinding.MaxBufferPoolSize = 524288;
			WcfBinding.MaxReceivedMessageSize = 65536;
			WcfBinding.MessageEncoding = WSMessageEncoding.Text;
			WcfBinding.TextEncoding = System.Text.Encoding.UTF8;
			WcfBinding.TransferMode = TransferMode.Buffered;
			WcfBinding.UseDefaultWebProxy = true;
			WcfBinding.ReaderQuotas.MaxDepth = 32;
			WcfBinding.ReaderQuotas.MaxStringContentLength = 8192;
			WcfBinding.ReaderQuotas.MaxArrayLength = 16384;
			WcfBinding.ReaderQuotas.MaxBytesPerRead = 4096;
			WcfBinding.ReaderQuotas.MaxNameTableCharCount = 16384;
			// Transport mode requires an https endpoint address.
			WcfBinding.Security.Mode = BasicHttpSecurityMode.Transport;
			WcfBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
			WcfBinding.Security.Transport.ProxyCredentialType = HttpProxyCredentialType.None;
			WcfBinding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
			WcfBinding.Security.Message.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default;

			I_mivivia_DNSClient DNSServiceProxy = new I_mivivia_DNSClient(WcfBinding, new EndpointAddress(ConfigurationManager.LoadDbcRec().IISUrl));

			return DNSServiceProxy;
		} //CreateDNSServiceProxy

		/// <summary>
		/// Expects &lt;Result&gt;&lt;Success/&gt;&lt;Message/&gt;&lt;/Result&gt;. Success defaults
		/// to false and Message defaults to a format hint.
		/// </summary>
		private static Result XmlToResult(string Xml)
		{
			bool Success = false;
			//Default error message
			string Message = "Nierpoprawny format wyniku.\nPowinno być: <Result><Success>true/false</Success><Message>Message text</Message></Result>.";


			XmlDocument xmldoc = new XmlDocument();
			xmldoc.XmlResolver = null;
			try
			{
				xmldoc.LoadXml(Xml);
				XmlNode FirstChild = xmldoc.FirstChild;
				// The first node must be the Result element, so a reply that begins with an XML
				// declaration fails this check and keeps the defaults.
				if (FirstChild != null && XmlNodeType.Element.Equals(FirstChild.NodeType) && "Result".Equals(FirstChild.Name) && FirstChild.HasChildNodes)
				{
					//Get node Success
					XmlNode Element0 = FirstChild.ChildNodes[0];
					//Check element validity
					if (Element0 != null && XmlNodeType.Element.Equals(Element0.NodeType) && "Success".Equals(Element0.Name))
					{
						// Accepts "true" or "false" in any case. Other text throws and is handled
						// in the catch below, leaving Success false.
						Success = Convert.ToBoolean(Element0.InnerText);
						//Get node Message
						XmlNode Element1 = FirstChild.ChildNodes[1];
						//Check element validity
						if (Element1 != null && XmlNodeType.Element.Equals(Element1.NodeType) && "Message".Equals(Element1.Name))
						{
							// If the second child is missing or is not Message, the parsed Success
							// is kept with the default message.
							Message = Element1.InnerText;
						} //if (Element1 != null && XmlNodeType.Element.Equals(Element1.NodeType) && "Message".Equals(Element1.Name))
					} //if (Element0 != null && XmlNodeType.Element.Equals(Element0.NodeType) && "Success".Equals(Element0.Name))
				}
			}
			catch (Exception E)
			{
				// Any parse error leaves Success false and uses the exception text as the message.
				Message = E.Message;
			} //catch (Exception E)

			return new Result(Success, Message);
		} //XmlToResult
	} //PublicServiceManager
} //_mivivia_BusinessServiceLibrary
