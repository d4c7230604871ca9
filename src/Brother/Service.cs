/*
 * A web service with three operations: returning a text file from App_Data, relaying a query
 * string to the remote service named in configuration and returning its reply, and Base64-encoding
 * ASCII text. The relay reads the same four settings as the Excel download page. Encode produces
 * text in the form that Decode, here and in that page, turns back into the password.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web.Configuration;
using System.Web.Services;

namespace LorvoFen
{
    /// <summary>
    /// Summary description for LorvoFen
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class LorvoFen : System.Web.Services.WebService
    {

        [WebMethod]
        public string GetFileContent(string filePath) 
        {
            // GetFullPath resolves ".." segments before the prefix check, so "../web.config" ends
            // up outside App_Data and is refused.
            string fileName = Path.GetFullPath(Server.MapPath("~/App_Data/" + filePath));
            if (!fileName.StartsWith(Server.MapPath("~/App_Data/")))
            {
                // A path outside App_Data is reported as a missing file instead of being read.
                throw new FileNotFoundException("The file is not under App_Data.", filePath);
            }
            // The whole file is returned as one string.
            StreamReader reader = new StreamReader(fileName);
            string fileData = reader.ReadToEnd();
            return fileData;
        }

        [WebMethod]
        public string GetServiceResponse(string parameters)
        {
            
            // The value is appended to the URL verbatim, so callers must include the leading "?"
            // and encode the values themselves.
            return GetXmlResponse(parameters);
        }

        [WebMethod]
        public string  Encode(string toEncode)
        {
            // ASCII turns any character above 127 into '?', so such characters do not survive a
            // round trip through Decode.
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(toEncode);
            string returnValue =
              System.Convert.ToBase64String(bytes);
            return returnValue;
        }

        private string Decode(string encodedData)
        {
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            string returnValue  = System.Text.Encoding.ASCII.GetString(encodedDataAsBytes);
            return returnValue;
        }

        private string GetXmlResponse(string parameters)
        {
            String serviceURL = WebConfigurationManager.AppSettings["sapserviceurl"];
            String userName = WebConfigurationManager.AppSettings["sapserveruserid"];
            String passWord = Decode(WebConfigurationManager.AppSettings["sapserverpwd"]);
            String saServiceMode = WebConfigurationManager.AppSettings["sapservicemode"];
            
            serviceURL = serviceURL + parameters;
            WebResponse   webResponse=null;
            string respData="";
            try
            {

                WebRequest webRequest = WebRequest.Create(serviceURL);

                // The mode comparison ignores case; any other value sends no credentials.
                if (saServiceMode.ToLower() == "secured")
                {
                    webRequest.Credentials = new NetworkCredential(userName, passWord);
                }
   

                webRequest.Method = "POST"; 

                webResponse = webRequest.GetResponse();

                Stream stream = webResponse.GetResponseStream();
                
                // The reply is decoded as UTF-8 whatever encoding the server declares.
                Encoding enc = System.Text.Encoding.GetEncoding("utf-8");

                // Pipes the stream to a higher level stream reader with the required encoding format.
                StreamReader streamReader = new StreamReader(stream, enc);

                // The reply is read in chunks of up to 256 characters until Read returns 0 at the
                // end of the stream.
                Char[] read = new Char[256];
                int count = streamReader.Read(read, 0, read.Length);

                while (count > 0)
                {
                
                    
                    // Appends the characters read to the response string.
                    String str = new String(read, 0, count);
                    respData += str;
                    count = streamReader.Read(read, 0, read.Length);
                }
            }
            catch (System.Exception e)
            {
                // The exception is rethrown unchanged, so the caller sees the original error and
                // stack trace.
                throw;
            }
            if (webResponse != null)
            {
                webResponse.Close();
            }
            return respData;
        }
    }
}
