/*
 * Renders an 80-row account statement through BusinessDocument and checks the text of the
 * resulting PDF for paging, repeated column headings and page footers. The Pdf helper saves the
 * document to a temporary file and reads its page count. It then reads the text back with the
 * pdftotext tool and deletes the file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
namespace JalvaRio.Tests
{
    public class DocumentTests
    {
        const string Company = "\"company\":{\"company_title\":\"Kaya Kömür\",\"address\":\"Şişli İstanbul\",\"logo\":\"\"},\"party\":{\"name\":\"Öz Yakıt Ltd.\",\"tax_no\":\"123\"}";

        static string Pdf(string json, out int pages)
        {
            using (var d = new BusinessDocument(Json.Decode(json)))
            {
                string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
                d.Save(path); pages = d.PageCount;
                // The trailing dash sends pdftotext's output to standard output, which is read
                // whole before WaitForExit. That output separates pages with form feeds, which the
                // test later splits on.
                var p = Process.Start(new ProcessStartInfo("pdftotext", "-enc UTF-8 \"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
                string text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); File.Delete(path);
                return text;
            }
        }

        [Fact]
        public void StatementOf80RowsPagesWithRepeatedHeadingAndFooters()
        {
            // Row i has debit i × 100, so the 80 debits sum to 100 × 3240 = 324000, the debit and
            // closing totals given in the JSON below.
            string rows = string.Join(",", Enumerable.Range(1, 80).Select(i => "{\"date\":\"2026-02-03\",\"type\":\"Satış\",\"number\":\"FTR-" + i + "\",\"description\":\"Kömür teslimatı " + i + "\",\"debit\":" + i * 100 + ",\"credit\":0,\"balance\":" + i * 100 + "}"));
            string text = Pdf("{\"entity\":\"contact\",\"id\":5,\"from\":\"2026-01-01\",\"to\":\"2026-12-31\",\"row_count\":80,\"opening\":0,\"debit\":324000,\"credit\":0,\"closing\":324000," + Company + ",\"note\":\"\",\"rows\":[" + rows + "]}", out int pages);
            Assert.True(pages >= 3, "pages " + pages);
            Assert.Contains("Öz Yakıt Ltd.", text);
            Assert.Contains("FTR-80", text); Assert.Contains("Kömür teslimatı 1", text);
            Assert.Contains("Sayfa 2 / " + pages, text); Assert.Contains("Sayfa " + pages + " / " + pages, text);
            // Every page must carry the balance column heading, so the number of
            // form-feed-separated pages containing it has to equal the page count.
            Assert.Equal(pages, text.Split('\f').Count(p => p.Contains("Bakiye (TL)")));
            Assert.Contains("DÖNEM SONU BAKİYE", text);
        }
    }
}
