// Stand-in for the SAP promotion service that Excel.cs and Service.cs call; not the real service.
// Listens on the port of the URL of its first argument, asks for the user and password of the
// other two (Basic), and answers on that URL's path with the promos of promos.xml that match the
// request's filters.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace SapService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            XElement[] promos = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "promos.xml")).Root.Elements("promo").ToArray();
            Uri url = new Uri(args[0]);
            string credentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(args[1] + ":" + args[2]));
            // A plain socket: HttpListener refuses the callers' POST, which has no body and no Content-Length.
            TcpListener listener = new TcpListener(IPAddress.Parse(url.Host), url.Port);
            listener.Start();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream);
                    string target = reader.ReadLine().Split(' ')[1];
                    string line, authorization = null;
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        if (line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                        {
                            authorization = line.Substring(14).Trim();
                        }
                    }
                    string head = "401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"SAP\"", body = "";
                    if (authorization == credentials)
                    {
                        Uri requested = new Uri(url, target);
                        head = "404 Not Found";
                        if (requested.AbsolutePath == url.AbsolutePath)
                        {
                            head = "200 OK\r\nContent-Type: text/xml; charset=utf-8";
                            // A line break after the document, as Excel.cs drops the answer's last character.
                            body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Answer(promos, HttpUtility.ParseQueryString(requested.Query)) + "\n";
                        }
                    }
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + head + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(header, 0, header.Length);
                    stream.Write(content, 0, content.Length);
                }
            }
        }

        private static XElement Answer(XElement[] promos, NameValueCollection query)
        {
            Func<string, string> q = name => query[name] ?? "";
            if (q("ACTION") == "")
            {
                return Error("No action given.");
            }
            XElement[] found = promos.Where(p =>
                (q("ACCOUNTID") == "" || q("ACCOUNTID") == (string)p.Element("account-id")) &&
                (q("STATUS") == "" || q("STATUS") == (string)p.Element("status")) &&
                InRange((string)p.Element("promo-id"), q("PROMOF"), q("PROMOT")) &&
                InRange((string)p.Element("product"), q("PRODUCTF"), q("PRODUCTT")) &&
                InRange((string)p.Element("partner"), q("PARTF"), q("PARTT")) &&
                InRange((string)p.Element("date-from"), "", q("DATET")) &&
                InRange((string)p.Element("date-to"), q("DATEF"), "") &&
                (q("MYPROMOS") != "X" || q("USERID") == (string)p.Element("owner"))).ToArray();
            if (found.Length == 0)
            {
                return Error("No promotions found.");
            }
            return new XElement("DATA", new XElement("RESULT", "S"), new XElement("promo-info", found));
        }

        private static bool InRange(string value, string from, string to)
        {
            return (from == "" || string.CompareOrdinal(value, from) >= 0) && (to == "" || string.CompareOrdinal(value, to) <= 0);
        }

        private static XElement Error(string message)
        {
            return new XElement("DATA", new XElement("RESULT", "E"), new XElement("MESSAGE", message));
        }
    }
}
