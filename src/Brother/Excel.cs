/*
 * Builds an Excel download of promotion data. Request values are forwarded as a query string to a
 * remote service named in configuration, and the XML part of the reply is saved to a uniquely
 * named file under ~/Excel. That file is loaded into an XPathDocument and deleted. The document is
 * then either transformed with Excel.xsl straight into the response or reduced to the service's
 * error message. Configuration also supplies the user name, a Base64 password that Decode turns
 * back into text, and a mode value that switches credentials on.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.IO;
using System.Text;
using System.Web.Configuration;
using System.Net;

namespace LorvoFen
{
    public class DLExcel : System.Web.UI.Page
    {
        protected HtmlForm form1;

        public void Page_Load(object sender, EventArgs E)
        {
            String serviceURL = WebConfigurationManager.AppSettings["sapserviceurl"];
            String userName = WebConfigurationManager.AppSettings["sapserveruserid"];
            String passWord = Decode(WebConfigurationManager.AppSettings["sapserverpwd"]);
            String saServiceMode = WebConfigurationManager.AppSettings["sapservicemode"];
            // The Guid in "N" format is 32 hex digits without hyphens, so requests running at the
            // same time each get their own file.
            String promosFile = Server.MapPath("~/Excel/Promos" + Guid.NewGuid().ToString("N") + ".xml");
            // Each value is URL-encoded; a missing request value leaves nothing after its equals
            // sign.
            String parameters = "?ACTION=" + HttpUtility.UrlEncode(Request.Params["action"]) + "&ACCOUNTID=" + HttpUtility.UrlEncode(Request.Params["accountId"]) + "&USERID=" + HttpUtility.UrlEncode(Request.Params["userId"]) + "&STATUS=" + HttpUtility.UrlEncode(Request.Params["promoStatus"]) + "&PROMOF=" + HttpUtility.UrlEncode(Request.Params["promoFrom"]) + "&PROMOT=" + HttpUtility.UrlEncode(Request.Params["promoTo"]) + "&DATEF=" + HttpUtility.UrlEncode(Request.Params["dateFrom"]) + "&DATET=" + HttpUtility.UrlEncode(Request.Params["dateTo"]) + "&PRODUCTF=" + HttpUtility.UrlEncode(Request.Params["productFrom"]) + "&PRODUCTT=" + HttpUtility.UrlEncode(Request.Params["productTo"]) + "&PARTF=" + HttpUtility.UrlEncode(Request.Params["accountNumFrom"]) + "&PARTT=" + HttpUtility.UrlEncode(Request.Params["accountNumTo"]) + "&MYPROMOS=" + HttpUtility.UrlEncode(Request.Params["myPromos"]);

            Uri uri = new Uri(serviceURL + parameters);
            // The call is made only for an http URL; with any other scheme no file is written, the
            // existence check below fails and nothing is sent.
            if (uri.Scheme == Uri.UriSchemeHttp)
            {
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(uri);
                webReq.Method = "POST";
                webReq.ContentType = "text/xml";
                // The mode comparison ignores case; any value other than "secured" sends the
                // request without credentials.
                if (saServiceMode.ToLower() == "secured")
                {
                    webReq.Credentials = new NetworkCredential(userName, passWord);
                }
                HttpWebResponse callResponse = (HttpWebResponse)webReq.GetResponse();
                StreamReader reader = new StreamReader(callResponse.GetResponseStream());
                string readResult = reader.ReadToEnd();
                callResponse.Close();
                // Text before the XML declaration is dropped, and a reply with no declaration is
                // reported as an error.
                if (readResult.IndexOf("<?xml") >= 0)
                {
                    using (StreamWriter outfile = new StreamWriter(promosFile))
                    {
                        // The length Length - 1 - start also leaves out the last character of the
                        // reply, e.g. a 20-character reply whose declaration starts at index 2
                        // writes 17 characters, indexes 2 to 18.
                        outfile.Write(readResult.Substring(readResult.IndexOf("<?xml"), readResult.Length - 1 - readResult.IndexOf("<?xml")));
                    }
                }
                else
                {
                    Response.Write("Error: No Response from Server.");
                }
            }
            // STEP 1 -  Check that the file has been created
            FileInfo fi = new FileInfo(promosFile);
            if (fi.Exists)
            {
                /* we are doing this only after we can ensure the output file is generated*/
                string xslFileName = MapPath("Excel.xsl");

                // STEP 2 -  Load the output from above to XMLpath
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // Ignoring DTDs and setting no resolver means no external documents or entities
                // are fetched while the file is read.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                readerSettings.XmlResolver = null;
                XPathDocument doc;
                using (XmlReader xmlReader = XmlReader.Create(promosFile, readerSettings))
                {
                    doc = new XPathDocument(xmlReader);
                }
                // The file can be deleted here because the XPathDocument already holds the parsed
                // content in memory.
                File.Delete(promosFile);
                // STEP 3 -  transform it with the XSL
                XslCompiledTransform xt = new XslCompiledTransform();
                XsltArgumentList xslarg = new XsltArgumentList();
                // STEP 3.5 -  Evaluate the record set and create variable properties in XSL
                XPathNavigator nav = doc.CreateNavigator();
                // The reply is expected to have a DATA root with a RESULT child, and the value "S"
                // selects the spreadsheet branch; MoveNext positions on the first match so
                // Current.Value is its text.
                XPathNodeIterator nodes = nav.Select("/DATA/RESULT");
                nodes.MoveNext();
                if (nodes.Current.Value == "S")
                {
                    Response.Clear();
                    // The date part uses MMddyyyy, eight digits with no separators.
                    Response.AddHeader("Content-Disposition", "filename=Promo_Data_" + DateTime.Now.ToString("MMddyyyy") + ".xls");
                    Response.ContentType = "application/vnd.ms-excel";
                    // An empty Charset keeps ASP.NET from appending a charset to the content-type
                    // header.
                    Response.Charset = "";
                    XPathNodeIterator promolist = nav.Select("/DATA/promo-info/promo");
                    // STEP 4 -  Pass the new variable properties to XSL transform file
                    xslarg.AddParam("promolist", "", promolist);
                    xt.Load(xslFileName);
                    xt.Transform(doc, xslarg, Response.Output);
                    // Ending the response stops page processing so no page markup follows the
                    // spreadsheet.
                    Response.End();
                }
                else
                {
                    // On a non-"S" result, only the first DATA/MESSAGE text is reported.
                    XPathNodeIterator Messages = nav.Select("/DATA/MESSAGE");
                    Messages.MoveNext();
                    Response.Write("Error:" + Messages.Current.Value);
                }
            }
        }

        /// <summary>
        /// Turns Base64 text back into bytes and reads them as ASCII, the reverse of the service's
        /// Encode method.
        /// </summary>
        private string Decode(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            string returnValue = System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
            return returnValue;
        }
    }
}
