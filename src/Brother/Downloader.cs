/*
 * Serves a file from inside the web application's folder as a download. Page_Load only checks that
 * a "filepath" request value is present. GetFile resolves that value against the application root,
 * refuses paths that end up outside it, then writes headers and a content type chosen from the
 * extension before streaming the file.
 */
using System;
using System.Web;
using System.IO;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

namespace LorvoFen
{
    public class Downloader : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Request.Params searches the query string, form fields, cookies and server variables,
            // so the path can arrive by any of them; a missing or empty value gets the plain-text
            // message instead.
            if (!string.IsNullOrEmpty(Request.Params["filepath"]))
            {
                this.GetFile(Request.Params["filepath"]);
            }
            else
            {
                Response.Write("No File Specified");
            }
        }

        private void GetFile(string filePath)
        {
            // Prefixing "~/" makes MapPath resolve from the application root, e.g. "docs/a.pdf"
            // becomes the physical root folder followed by docs\a.pdf.
            string fileName = Server.MapPath("~/" + filePath);
            FileInfo fi = new FileInfo(fileName);
            // The file is sent only if it exists and its full path begins with the application's
            // physical path; otherwise nothing is written here.
            if (fi.Exists && fi.FullName.StartsWith(Request.PhysicalApplicationPath))
            {

                // Clearing first drops any buffered output so the file bytes are not preceded by
                // page markup.
                Response.Clear();
                Response.AddHeader("Content-Disposition", "filename=" + fi.Name);
                Response.AddHeader("Content-Length", fi.Length.ToString());

                // The extension is lowercased so ".PDF" matches too; an extension not listed
                // leaves the response's existing content type unchanged.
                switch (fi.Extension.ToLower())
                {
                    case ".pdf":
                        Response.ContentType = "application/pdf";
                        break;
                    case ".xls":
                        Response.ContentType = "application/vnd.ms-excel";
                        break;
                    case ".xlsx":
                        Response.ContentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case ".doc":
                        Response.ContentType = "application/msword";
                        break;
                    case ".docx":
                        Response.ContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                        break;
                    case ".rtf":
                        Response.ContentType = "application/rtf";
                        break;
                    case ".ppt":
                        Response.ContentType = "application/vnd.ms-powerpoint";
                        break;
                    case ".pptx":
                        Response.ContentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                        break;
                    case ".png":
                        Response.ContentType = "image/png";
                        break;
                    case ".gif":
                        Response.ContentType = "image/gif";
                        break;
                    case ".tif":
                    case ".tiff":
                        Response.ContentType = "image/tiff";
                        break;
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                        Response.ContentType = "image/jpeg";
                        break;
                }

                // TransmitFile hands the file to the response without reading it into memory
                // first.
                Response.TransmitFile(fileName);
            }
        }
    }
}
