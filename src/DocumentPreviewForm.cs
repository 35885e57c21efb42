/*
 * Shows a business document fetched from the server as a paged preview, and saves or prints that
 * same loaded object. The Shown event starts LoadDocument, which posts the request payload, builds
 * the document off the UI thread and renders page 1. The busy and closed flags, the shared
 * cancellation source and SetEnabled keep the buttons consistent while a load, save, print or logo
 * upload is running. Choosing a logo uploads it and then reloads the document. On close, pending
 * requests are cancelled and the preview image and document are disposed.
 */
using PdfSharp.Drawing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaRio
{
    /// <summary>
    /// Sunucudan alınan belgeyi önizler; PDF kaydı ve yazdırma aynı belgeyi kullanır.
    /// </summary>
    public sealed class DocumentPreviewForm : Form
    {
        private readonly ApiClient api;
        /// <summary>
        /// Request body sent unchanged on every load, including the reload after a logo upload.
        /// </summary>
        private readonly object payload;
        /// <summary>
        /// Cancelled when the form closes, so an in-flight request ends with
        /// OperationCanceledException, which the callers swallow quietly.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly PictureBox picture = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.AutoSize,
            BackColor = Color.White, Location = new Point(16, 16)
        };
        private readonly Label status = new Label
        {
            Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(14, 8, 8, 0),
            ForeColor = Theme.Muted
        };
        private readonly Button save = Theme.Button("PDF kaydet", true);
        private readonly Button print = Theme.Button("Yazdır", false);
        private readonly Button previous = Theme.Button("← Önceki", false);
        private readonly Button next = Theme.Button("Sonraki →", false);
        private readonly Button logo = Theme.Button("Firma logosu seç", false);
        /// <summary>
        /// Null until the first successful load; most actions return early or stay disabled while
        /// it is null.
        /// </summary>
        private BusinessDocument document;
        /// <summary>
        /// One-based index of the page being previewed.
        /// </summary>
        private int page = 1;
        /// <summary>
        /// closed is checked after each await, so results that arrive after the window is gone are
        /// discarded. busy keeps the buttons disabled while a request is running.
        /// </summary>
        private bool closed, busy;

        public DocumentPreviewForm(ApiClient client, object request)
        {
            api = client; payload = request;
            this.Icon = Brand.AppIcon; Text = "PDF ve baskı önizleme"; Width = 1200; Height = 900;
            MinimumSize = new Size(900, 650);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10F);
            BackColor = Theme.Paper;
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56,
                Padding = new Padding(10, 6, 10, 6), WrapContents = false, AutoScroll = true };
            logo.Width = 160;
            top.Controls.AddRange(new Control[] { save, print, previous, next, logo });
            var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                BackColor = Color.FromArgb(212, 219, 228) };
            viewport.Controls.Add(picture);
            // The Fill viewport is added first, so the top bar and the status bar take their edges
            // and the viewport gets the remaining space.
            Controls.Add(viewport); Controls.Add(top); Controls.Add(status);
            save.Click += delegate { SavePdf(); };
            print.Click += delegate { Print(); };
            // The page number is not range-checked here; it stays in range only because SetEnabled
            // disables these buttons at the first and last page.
            previous.Click += delegate { page--; ShowPage(); };
            next.Click += delegate { page++; ShowPage(); };
            logo.Click += async delegate { await SelectLogo(); };
            Shown += async delegate { await LoadDocument(); };
            FormClosed += delegate
            {
                closed = true; cancel.Cancel();
                if (picture.Image != null) picture.Image.Dispose();
                if (document != null) document.Dispose();
            };
            // Buttons start disabled until LoadDocument finishes.
            SetEnabled(false);
        }

        private void SetEnabled(bool enabled)
        {
            save.Enabled = print.Enabled = enabled;
            // Paging buttons follow the page bounds: with 3 pages, page 1 enables only next and
            // page 3 enables only previous.
            previous.Enabled = enabled && page > 1;
            next.Enabled = enabled && document != null && page < document.PageCount;
            logo.Enabled = enabled;
        }

        private async Task LoadDocument()
        {
            busy = true; SetEnabled(false);
            status.Text = "Seçili dönemin tüm kayıtları ve baskı sayfaları hazırlanıyor…";
            try
            {
                // The server response is expected to carry the document under a "data" key.
                var response = await api.SendAsync("v10_document", payload, cancel.Token, false);
                var data = Json.Get(response, "data");
                // Building the document runs on a worker thread so the UI stays responsive. The
                // await then resumes on the UI thread, where closed is checked.
                var loaded = await Task.Run(() => new BusinessDocument(data));
                // The form may have closed during the awaits; the new document is disposed rather
                // than attached to a closed form.
                if (closed) { loaded.Dispose(); return; }
                if (this.document != null) this.document.Dispose();
                this.document = loaded; page = 1;
                logo.Visible = Equals(Json.Get(data, "can_manage_logo"), true);
                ShowPage();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!closed) status.Text = "Belge hazırlanamadı: " + ex.Message; }
            finally
            {
                busy = false;
                // Buttons are re-enabled only if some document is loaded, which can be an earlier
                // one if this load failed.
                if (!closed) SetEnabled(document != null);
            }
        }

        private void ShowPage()
        {
            if (document == null) return;
            var old = picture.Image;
            // The preview width follows the window, minus a margin, but never goes below 760; at a
            // client width of 700 it renders at 760.
            picture.Image = document.Preview(page, Math.Max(760, ClientSize.Width - 65));
            // The old image is disposed only after the PictureBox points at the new one, so the
            // control never paints a disposed image.
            if (old != null) old.Dispose();
            status.Text = "Sayfa " + page + " / " + document.PageCount +
                "   •   PDF ve baskı aynı belgeyi kullanır.";
            SetEnabled(!busy);
        }

        private void SavePdf()
        {
            if (document == null || busy) return;
            using (var dialog = new SaveFileDialog
            {
                Filter = "PDF belgesi|*.pdf", DefaultExt = "pdf", AddExtension = true,
                FileName = document.FileName, OverwritePrompt = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The temporary file sits in the target folder, so the replace or move stays on
                // one volume. An existing PDF is swapped in only after the new one has been fully
                // written.
                string temp = Path.Combine(Path.GetDirectoryName(dialog.FileName),
                    ".jalvario-pdf-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    document.Save(temp);
                    if (File.Exists(dialog.FileName)) File.Replace(temp, dialog.FileName, null);
                    else File.Move(temp, dialog.FileName);
                    status.Text = "PDF kaydedildi: " + dialog.FileName;
                }
                catch (Exception ex) { status.Text = "PDF kaydedilemedi: " + ex.Message; }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
        }

        private void Print()
        {
            if (document == null || busy) return;
            try
            {
                using (var printDocument = new PrintDocument())
                using (var dialog = new PrintDialog { Document = printDocument,
                    UseEXDialog = true, AllowSomePages = true, AllowSelection = false })
                {
                    int current = 1, last = document.PageCount;
                    printDocument.DocumentName = Path.GetFileNameWithoutExtension(document.FileName);
                    printDocument.OriginAtMargins = false;
                    printDocument.PrinterSettings.MinimumPage = 1;
                    printDocument.PrinterSettings.MaximumPage = document.PageCount;
                    printDocument.PrinterSettings.FromPage = 1;
                    printDocument.PrinterSettings.ToPage = document.PageCount;
                    // The orientation is taken from page 1 only: a page 842 wide by 595 high gives
                    // landscape.
                    printDocument.DefaultPageSettings.Landscape =
                        document.PageSize(1).Width > document.PageSize(1).Height;
                    printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    // A4 is chosen when the printer lists it; otherwise the printer's default
                    // paper stays.
                    foreach (PaperSize size in printDocument.PrinterSettings.PaperSizes)
                        if (size.Kind == PaperKind.A4)
                        {
                            printDocument.DefaultPageSettings.PaperSize = size; break;
                        }
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    // For a custom range the end is clamped to the real page count. Example: From
                    // 2 To 99 on a 3-page document prints pages 2 to 3.
                    current = printDocument.PrinterSettings.PrintRange == PrintRange.SomePages
                        ? printDocument.PrinterSettings.FromPage : 1;
                    last = printDocument.PrinterSettings.PrintRange == PrintRange.SomePages
                        ? Math.Min(document.PageCount, printDocument.PrinterSettings.ToPage)
                        : document.PageCount;
                    if (current < 1 || current > last)
                        throw new InvalidOperationException("Geçerli bir sayfa aralığı seçin.");
                    // current is captured by the handler and advances once per printed page, so
                    // each PrintPage call draws the next page of the range.
                    printDocument.PrintPage += delegate(object s, PrintPageEventArgs e)
                    {
                        XSize size = document.PageSize(current);
                        e.Graphics.PageUnit = GraphicsUnit.Point;
                        // With OriginAtMargins off, drawing starts at the printable area. Shifting
                        // back by the hard margin, converted from hundredths of an inch to points,
                        // puts the origin at the paper corner.
                        e.Graphics.TranslateTransform(
                            -e.PageSettings.HardMarginX * 72f / 100f,
                            -e.PageSettings.HardMarginY * 72f / 100f);
                        // The page bounds are converted to points and the page is fitted while
                        // keeping its aspect ratio. Example: A4 bounds 827×1169 give 595.4×841.7
                        // pt; for a 595×842 page the scale is min(1.0007, 0.9996) ≈ 0.9996.
                        float scale = (float)Math.Min(
                            e.PageSettings.Bounds.Width * 72 / 100.0 / size.Width,
                            e.PageSettings.Bounds.Height * 72 / 100.0 / size.Height);
                        e.Graphics.ScaleTransform(scale, scale);
                        document.Draw(e.Graphics, current++);
                        // Example: for range 2–3, page 2 sets current to 3 and continues, and page
                        // 3 sets current to 4 and stops.
                        e.HasMorePages = current <= last;
                    };
                    printDocument.Print();
                    status.Text = "Belge yazıcıya gönderildi.";
                }
            }
            catch (Exception ex) { status.Text = "Yazdırılamadı: " + ex.Message; }
        }

        private async Task SelectLogo()
        {
            using (var dialog = new OpenFileDialog
            {
                Filter = "Firma logosu (PNG, JPEG)|*.png;*.jpg;*.jpeg",
                Title = "Tüm firma çıktılarında kullanılacak logo"
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file size is checked before reading, so a file over 1 MB is never loaded
                    // into memory.
                    if (new FileInfo(dialog.FileName).Length > 1048576)
                        throw new InvalidOperationException("Logo en fazla 1 MB olabilir.");
                    var bytes = File.ReadAllBytes(dialog.FileName);
                    // The image is decoded only to check its pixel size; the original bytes, not a
                    // re-encoded image, are what gets uploaded.
                    using (var source = new MemoryStream(bytes)) using (var image = Image.FromStream(source))
                        if (image.Width > 2500 || image.Height > 2500)
                            throw new InvalidOperationException(
                                "Logo en fazla 2500 × 2500 piksel olabilir.");
                    busy = true; SetEnabled(false); status.Text = "Firma logosu kaydediliyor…";
                    await api.SendAsync("v10_document_logo", Json.Obj("logo",
                        Convert.ToBase64String(bytes)), cancel.Token, true);
                    // The document is reloaded so the preview shows the new logo. LoadDocument
                    // clears busy in its own finally, and this method's finally repeats that for
                    // the failure paths.
                    await LoadDocument();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { if (!closed) status.Text = ex.Message; }
                finally
                {
                    busy = false;
                    if (!closed) SetEnabled(document != null);
                }
            }
        }
    }
}
