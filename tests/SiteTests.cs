/*
 * Checks the running site over HTTP, with xUnit giving every test in the class the same Site
 * fixture. Call fetches a Service.asmx method by GET and returns the text of its XML answer. Rows
 * fetches Excel.aspx, and PromoIds takes from that sheet the promo ids found in table cells, in
 * order. Together they cover downloads, Base64 encoding, file reading, the service passthrough and
 * the Excel export, including concurrent exports.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace LorvoFen.Tests
{
    public class SiteTests : IClassFixture<Site>
    {
        private readonly HttpClient http;

        public SiteTests(Site site)
        {
            http = site.Http;
        }

        private async Task<string> Call(string method, string query)
        {
            // Value joins all the text inside the root element, so a method that returns XML gives
            // that XML as a string.
            return XElement.Parse(await http.GetStringAsync("Service.asmx/" + method + "?" + query)).Value;
        }

        private static string[] PromoIds(string sheet)
        {
            // Only cells holding exactly "P" and four digits count, which skips every other column
            // of the sheet.
            return Regex.Matches(sheet, @"<td>(P\d{4})</td>").Select(m => m.Groups[1].Value).ToArray();
        }

        private async Task<string[]> Rows(string query)
        {
            return PromoIds(await http.GetStringAsync("Excel.aspx?" + query));
        }

        [Fact]
        public async Task DownloaderSendsTheFileWithItsContentType()
        {
            HttpResponseMessage response = await http.GetAsync("Downloader.aspx?filepath=App_Data/test.pdf");
            Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("filename=test.pdf", response.Content.Headers.GetValues("Content-Disposition").Single());
            // The body must match the file that Site wrote, byte for byte.
            Assert.Equal(System.IO.File.ReadAllBytes(Site.TestFile), await response.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task DownloaderWithoutFilepathSaysSo()
        {
            Assert.Equal("No File Specified", await http.GetStringAsync("Downloader.aspx?filepath="));
        }

        [Fact]
        public async Task EncodeGivesBase64()
        {
            Assert.Equal("c2FwcGFzcw==", await Call("Encode", "toEncode=sappass"));
        }

        [Fact]
        public async Task GetFileContentReadsUnderAppData()
        {
            // The path is relative to App_Data, so this reads the file that Site created.
            Assert.Equal("%PDF-1.4 test file", await Call("GetFileContent", "filePath=test.pdf"));
        }

        [Fact]
        public async Task GetServiceResponseReturnsTheServiceAnswer()
        {
            // The query is escaped because it carries its own '?' and '&'. The answer is itself an
            // XML document in text form, so it is trimmed and parsed again.
            XElement data = XElement.Parse((await Call("GetServiceResponse", "parameters=" + Uri.EscapeDataString("?ACTION=LIST&PROMOF=P1003&PROMOT=P1003"))).Trim());
            Assert.Equal("S", (string)data.Element("RESULT"));
            Assert.Equal(new[] { "P1003" }, data.Descendants("promo-id").Select(id => id.Value));
            // Without its '?' the query is a path the service doesn't answer on: a fault, not an empty string.
            Assert.Equal(HttpStatusCode.InternalServerError, (await http.GetAsync("Service.asmx/GetServiceResponse?parameters=ACTION%3DLIST")).StatusCode);
        }

        [Fact]
        public async Task ExcelExportsTheMatchingPromos()
        {
            // Filters by account, status and a date window at the same time.
            HttpResponseMessage response = await http.GetAsync("Excel.aspx?action=LIST&accountId=ACC1&promoStatus=A&dateFrom=20260701&dateTo=20261015");
            Assert.Equal("application/vnd.ms-excel", response.Content.Headers.ContentType.MediaType);
            // The file name carries the current date as month, day and four-digit year.
            Assert.Equal("filename=Promo_Data_" + DateTime.Now.ToString("MMddyyyy") + ".xls", response.Content.Headers.GetValues("Content-Disposition").Single());
            string sheet = await response.Content.ReadAsStringAsync();
            Assert.Equal(new[] { "P1002", "P1005" }, PromoIds(sheet));
            // %26 encodes '&', so the account id sent is "AT&T" and not a second parameter.
            Assert.Equal(new[] { "P1004" }, await Rows("action=LIST&accountId=AT%26T"));
            // Exports at the same time each get their own promos.
            string[] ids = Enumerable.Range(0, 10).Select(i => "P100" + (i % 5 + 1)).ToArray();
            // All ten exports run at once. WhenAll keeps the results in the order of ids, so each
            // answer can be checked against its own request.
            string[][] rows = await Task.WhenAll(ids.Select(id => Rows("action=LIST&promoFrom=" + id + "&promoTo=" + id)));
            Assert.Equal(ids.Select(id => new[] { id }), rows);
        }

        [Fact]
        public async Task ExcelShowsTheServiceErrorWithoutAction()
        {
            // The page shows the service's error message after an "Error:" prefix.
            Assert.Equal("Error:No action given.", await http.GetStringAsync("Excel.aspx?accountId=ACC1"));
        }
    }
}
