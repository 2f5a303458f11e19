/*
 * Renders a data-erasure report onto a 1240×1754 white bitmap and saves it as a one-page PDF.
 * Render draws the page from top to bottom, passing a running y coordinate through Text and Row so
 * each block starts below the one before. SavePdf calls Render, hands the bitmap to Jpeg, and
 * writes the JPEG bytes unchanged as the page's only image. While writing, it records the byte
 * offset of each PDF object for the cross-reference table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace TotalDelete
{
    /// <summary>
    /// Values the caller fills in before calling Render or SavePdf; the string fields start empty
    /// so the Length checks in Render work when they are left unset.
    /// </summary>
    public sealed class CertificateData
    {
        public string Provider = "";
        public string Customer = "";
        public string Note = "";
        public DateTime Started;
        public DateTime Finished;
        public long Bytes;
        public bool Success;
        public string Mode = "";
        public string Method = "";
        public string Version = "";
        public string Report = "";
        /// <summary>
        /// One row line per entry; an empty list still gets its row and rule.
        /// </summary>
        public readonly List<string> Target = new List<string>();
        public readonly List<string> Details = new List<string>();
    }

    public static class Certificate
    {
        /// <summary>
        /// These pixel sizes over the A4 page of 595.28×841.89 points give about 150 dpi, and
        /// SavePdf also writes them as the image's Width and Height.
        /// </summary>
        private const int W = 1240;
        private const int H = 1754;

        private static Font F(float px, bool bold)
        {
            return new Font("Segoe UI", px, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Measures the text wrapped to width, then draws it in a box 4 px taller than measured so
        /// the last line is not clipped. Returns the y just below the text, rounded up, so callers
        /// can chain blocks.
        /// </summary>
        private static int Text(Graphics g, string text, Font font, Color color, int x, int y, int width)
        {
            using (SolidBrush brush = new SolidBrush(color))
            {
                SizeF size = g.MeasureString(text, font, width);
                g.DrawString(text, font, brush, new RectangleF(x, y, width, size.Height + 4));
                return y + (int)Math.Ceiling(size.Height);
            }
        }

        /// <summary>
        /// Draws the label at x 100 and the lines stacked at x 420, then a rule. A row takes at
        /// least 34 px: one line measuring 29 px reaches y+33, is raised to y+34, gets +12 for the
        /// rule, and the next row starts at y+60. An empty list gives the same y+60.
        /// </summary>
        private static int Row(Graphics g, string label, IList<string> lines, int y)
        {
            using (Font head = F(21, false), value = F(24, false))
            {
                Text(g, label, head, Theme.Muted, 100, y + 2, 300);
                int after = y;
                foreach (string line in lines) after = Text(g, line, value, Theme.Ink, 420, after, 720) + 4;
                // The label is not measured, so the 34 px floor keeps a one-line label clear of
                // the rule when the value is short.
                after = Math.Max(after, y + 34) + 12;
                using (Pen rule = new Pen(Theme.Line)) g.DrawLine(rule, 100, after, 1140, after);
                return after + 14;
            }
        }

        /// <summary>
        /// The caller owns and must dispose the returned bitmap; SavePdf does this with a using
        /// block.
        /// </summary>
        public static Bitmap Render(CertificateData d)
        {
            Bitmap bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

                Theme.Mark(g, new Rectangle(100, 96, 76, 76));
                using (Font huge = F(46, true), sub = F(22, false))
                {
                    Text(g, "Protokol o výmazu dat", huge, Theme.Ink, 200, 90, 900);
                    Text(g, "TotalDelete " + d.Version + " · vystaveno " + d.Finished.ToString("d. M. yyyy H:mm"), sub, Theme.Muted, 203, 150, 900);
                }

                using (Pen accent = new Pen(Theme.Ink, 2)) g.DrawLine(accent, 100, 208, 1140, 208);

                int y = 236;
                Color state = d.Success ? Theme.Good : Theme.Bad;
                // Alpha 24 gives a faint tint of the green or red status colour behind the framed
                // result text.
                using (SolidBrush tint = new SolidBrush(Color.FromArgb(24, state))) g.FillRectangle(tint, 100, y, 1040, 84);
                using (Pen frame = new Pen(state, 2)) g.DrawRectangle(frame, 100, y, 1040, 84);
                using (Font big = F(30, true)) Text(g, d.Success ? "Výmaz byl dokončen a ověřen" : "Výmaz NEBYL dokončen", big, state, 124, y + 20, 980);
                y += 116;

                // Provider, customer and note rows appear only when non-empty; the other rows are
                // always printed.
                if (d.Provider.Length > 0) y = Row(g, "Zhotovitel", new[] { d.Provider }, y);
                if (d.Customer.Length > 0) y = Row(g, "Zákazník / vlastník dat", new[] { d.Customer }, y);
                y = Row(g, "Režim", new[] { d.Mode }, y);
                y = Row(g, "Cíl", d.Target, y);
                y = Row(g, "Metoda", new[] { d.Method }, y);
                TimeSpan took = d.Finished - d.Started;
                // Hours come from TotalHours so runs over a day do not wrap: 26 h 5 min 3 s prints
                // as "26 h 5 min 3 s", with minutes and seconds taken as components.
                y = Row(g, "Čas", new[] { "Zahájeno " + d.Started.ToString("d. M. yyyy H:mm:ss"), "Dokončeno " + d.Finished.ToString("d. M. yyyy H:mm:ss") + " (trvalo " + (int)took.TotalHours + " h " + took.Minutes + " min " + took.Seconds + " s)" }, y);
                y = Row(g, "Výsledek", d.Details, y);
                y = Row(g, "Počítač a obsluha", new[] { Environment.MachineName + " · " + Environment.UserName }, y);
                if (d.Note.Length > 0) y = Row(g, "Poznámka", new[] { d.Note }, y);

                using (Font note = F(19, false))
                {
                    y = Text(g, "Výmaz byl proveden logickým přepisem všech dostupných sektorů nebo clusterů a zpětným přečtením. U disků SSD, USB flash a paměťových karet mohou data zůstat v rezervních buňkách, které operační systém nevidí; tam je úplný výmaz zaručen jen výmazem provedeným řadičem disku nebo fyzickou likvidací nosiče.", note, Theme.Muted, 100, y + 8, 1040);
                    // The signature lines sit at least 120 px below the disclaimer and never
                    // higher than 1504, which keeps them near the fixed footer at 1644.
                    int signed = Math.Max(y + 120, 1504);
                    using (Pen line = new Pen(Theme.Ink))
                    {
                        g.DrawLine(line, 100, signed, 520, signed);
                        g.DrawLine(line, 720, signed, 1140, signed);
                    }
                    Text(g, "Datum a podpis zhotovitele", note, Theme.Muted, 100, signed + 8, 420);
                    Text(g, "Datum a podpis zákazníka", note, Theme.Muted, 720, signed + 8, 420);
                    Text(g, "Podrobný protokol: " + Path.GetFileName(d.Report), note, Theme.Idle, 100, 1644, 1040);
                }
            }
            return bmp;
        }

        private static byte[] Jpeg(Bitmap image)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                ImageCodecInfo codec = null;
                // Picks the JPEG encoder by format GUID; if several match, the last one wins.
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders()) if (c.FormatID == ImageFormat.Jpeg.Guid) codec = c;
                using (EncoderParameters quality = new EncoderParameters(1))
                {
                    // The long literal selects the Int64 overload, which is the value type the
                    // Quality parameter expects.
                    quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 92L);
                    image.Save(stream, codec, quality);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A minimal single-page PDF around the JPEG.
        /// </summary>
        public static void SavePdf(string path, CertificateData d)
        {
            byte[] jpeg;
            using (Bitmap bmp = Render(d)) jpeg = Jpeg(bmp);

            // Objects 1–4 hold the catalog, page tree, page and content stream, and object numbers
            // are i+1, so the "n 0 R" references inside them depend on this array order.
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                List<long> offsets = new List<long>();
                // Every string goes through ASCII encoding, so text written this way must be plain
                // ASCII; the title below is written without accents for this reason.
                Action<string> put = (string text) => { byte[] raw = Encoding.ASCII.GetBytes(text); file.Write(raw, 0, raw.Length); };

                put("%PDF-1.4\n");
                // The cm matrix scales the unit image square to the whole page, then Do paints
                // image Im0 (object 5).
                string draw = "q 595.28 0 0 841.89 0 0 cm /Im0 Do Q";
                string[] objects =
                {
                    "<< /Type /Catalog /Pages 2 0 R >>",
                    "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>",
                    "<< /Length " + draw.Length + " >>\nstream\n" + draw + "\nendstream",
                };
                for (int i = 0; i < objects.Length; i++)
                {
                    offsets.Add(file.Position);
                    put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
                }
                offsets.Add(file.Position);
                // DCTDecode tells readers the stream is JPEG data, so the encoded bytes are
                // embedded without conversion.
                put("5 0 obj\n<< /Type /XObject /Subtype /Image /Width " + W + " /Height " + H + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                file.Write(jpeg, 0, jpeg.Length);
                put("\nendstream\nendobj\n");
                offsets.Add(file.Position);
                put("6 0 obj\n<< /Title (Protokol o vymazu dat) /Producer (TotalDelete " + d.Version + ") >>\nendobj\n");

                long startxref = file.Position;
                // The table covers objects 0–6: the mandatory free entry 0 plus the six offsets
                // recorded above, in object order.
                put("xref\n0 7\n0000000000 65535 f \n");
                // Each entry must be exactly 20 bytes: a 10-digit offset, a space, generation
                // 00000, a space, n, a space and a newline.
                foreach (long offset in offsets) put(offset.ToString("D10") + " 00000 n \n");
                put("trailer\n<< /Size 7 /Root 1 0 R /Info 6 0 R >>\nstartxref\n" + startxref + "\n%%EOF\n");
            }
        }
    }
}
