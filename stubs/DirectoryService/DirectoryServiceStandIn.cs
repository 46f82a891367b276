// Stand-in for the directory service, the maker's server that registers the connectors of many
// sites and hands them operations; it can't be had here. It serves SOAP 1.1 over HTTPS on
// localhost (Mono's HttpListener, with the certificate that stubs/start.sh installs) and answers
// the two operations the connector calls:
// - RegisterIBusinessConnector: prints what it received and answers the Result XML, refused when
//   ServerName or DataBaseName is empty;
// - MakeOprTunelCheck: prints the result of the item that comes back, unpacked with the library's
//   PackerUtil, and hands out the next operation of the operations file (a line each: name, a tab,
//   input), packed, or nil when none are left.
//
// Usage: mono DirectoryServiceStandIn.exe PORT OPERATIONS_FILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using _mivivia_BusinessServiceLibrary;

namespace DirectoryServiceStandIn
{
    class DirectoryServiceStandIn
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Dns = "http://torrotec.pl/iBusiness.DNS";
        static readonly XNamespace Instance = "http://www.w3.org/2001/XMLSchema-instance";

        static Queue<string[]> operations;

        static void Main(string[] args)
        {
            operations = new Queue<string[]>(File.ReadAllLines(args[1]).Where(line => line.Length > 0).Select(line => line.Split(new[] { '\t' }, 2)));
            var listener = new HttpListener();
            listener.Prefixes.Add("https://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Directory service stand-in listening on https://localhost:" + args[0] + "/ with " + operations.Count + " operations");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    XElement request = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                    XElement response = request.Name == Dns + "RegisterIBusinessConnector" ? Register(request)
                        : request.Name == Dns + "MakeOprTunelCheck" ? TunelCheck(request)
                        : null;
                    if (response == null) throw new Exception("Unknown operation " + request.Name);
                    Reply(context, 200, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", response)));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: " + ex.Message);
                    // A client that has gone, such as a connector ended mid-request, gets no answer.
                    try
                    {
                        Reply(context, 500, new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                            new XElement("faultcode", "s:Server"), new XElement("faultstring", ex.Message)))));
                    }
                    catch (Exception) { }
                }
            }
        }

        static XElement Register(XElement request)
        {
            Func<string, string> field = name => (string)request.Element(Dns + name) ?? "";
            Console.WriteLine("RegisterIBusinessConnector: " + string.Join(", ", request.Elements().Select(e => e.Name.LocalName + "=" + e.Value)));
            string refusal = field("ServerName") == "" ? "ServerName is empty." : field("DataBaseName") == "" ? "DataBaseName is empty." : null;
            var result = new XElement("Result",
                new XElement("Success", refusal == null ? "true" : "false"),
                new XElement("Message", refusal == null ? "Connector " + field("Identifier") + " registered." : "Registration refused: " + refusal + "\r\nServerName and DataBaseName are required."));
            // The message's CR is written as a character reference, so that it survives the parsing.
            var resultXml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(resultXml, new XmlWriterSettings { OmitXmlDeclaration = true, NewLineHandling = NewLineHandling.Entitize }))
                result.WriteTo(writer);
            return new XElement(Dns + "RegisterIBusinessConnectorResponse",
                new XElement(Dns + "RegisterIBusinessConnectorResult", resultXml.ToString()));
        }

        static XElement TunelCheck(XElement request)
        {
            XElement item = request.Element(Dns + "aMakeOprTunelItemResult");
            if (item != null && item.HasElements)
            {
                string result = (string)item.Element(Dns + "OperatrionResult") ?? "";
                Console.WriteLine("Result of " + PackerUtil.DeserializeRespond((string)item.Element(Dns + "OperatrionName"), false) + ":");
                Console.WriteLine(result.StartsWith("[ERROR]") ? result : PackerUtil.DeserializeRespond(result, true));
            }
            var next = new XElement(Dns + "MakeOprTunelCheckResult");
            if (operations.Count > 0)
            {
                string[] operation = operations.Dequeue();
                Console.WriteLine("Handing out " + operation[0]);
                next.Add(new XElement(Dns + "OperatrionInput", PackerUtil.SerializeRespond(operation.Length > 1 ? operation[1] : "", true)),
                    new XElement(Dns + "OperatrionName", PackerUtil.SerializeRespond(operation[0], false)));
            }
            else
            {
                next.Add(new XAttribute(XNamespace.Xmlns + "i", Instance), new XAttribute(Instance + "nil", "true"));
            }
            return new XElement(Dns + "MakeOprTunelCheckResponse", next);
        }

        static void Reply(HttpListenerContext context, int status, XElement envelope)
        {
            byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
