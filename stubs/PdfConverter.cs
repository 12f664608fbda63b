// Stand-in for the commercial HTML to PDF converter (EvoPdf.HtmlToPdf), which no registry serves
// here: only the members that the viewer calls. It hands on to PDFsharp: the text of the HTML
// (tags dropped, entities decoded, block elements as line breaks) goes onto as many pages as it
// needs, encrypted with the security options when a user password is set. It knows no valid
// licence key, so every PDF it writes says at the top of its first page that it is unlicensed.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace EvoPdf.HtmlToPdf
{
    public enum EncryptionKeySize
    {
        EncryptKey128Bit,
        EncryptKey256Bit
    }

    public class PdfSecurityOptions
    {
        public string UserPassword = string.Empty;
        public EncryptionKeySize KeySize = EncryptionKeySize.EncryptKey128Bit;
        public bool CanAssembleDocument = true;
        public bool CanCopyContent = true;
        public bool CanEditContent = true;
        public bool CanFillFormFields = true;
        public bool CanPrint = true;
    }

    public class PdfConverter
    {
        private const string FontFile = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        private const double Margin = 50;

        /// <summary>Accepted; the stand-in draws no images.</summary>
        public bool AvoidImageBreak;
        /// <summary>Accepted; the stand-in runs no script.</summary>
        public bool JavaScriptEnabled;
        /// <summary>Kept, never accepted: the stand-in knows no valid key.</summary>
        public string LicenseKey;
        public readonly PdfSecurityOptions PdfSecurityOptions = new PdfSecurityOptions();

        static PdfConverter()
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        public void SavePdfFromHtmlStringToFile(string htmlString, string outFile)
        {
            using (PdfDocument document = new PdfDocument()) {
                XFont font = new XFont("DejaVu Sans", 10);
                XGraphics gfx = XGraphics.FromPdfPage(document.AddPage());
                double y = Margin;
                foreach (string paragraph in ("Unlicensed: made by an unlicensed HTML to PDF converter.\n\n" + HtmlToText(htmlString)).Split('\n')) {
                    string line = string.Empty;
                    foreach (string word in paragraph.Trim().Split(' ')) {
                        string longer = line.Length == 0 ? word : line + " " + word;
                        if (line.Length == 0 || gfx.MeasureString(longer, font).Width <= gfx.PageSize.Width - 2 * Margin) {
                            line = longer;
                            continue;
                        }
                        y = DrawLine(document, ref gfx, y, line, font);
                        line = word;
                    }
                    y = DrawLine(document, ref gfx, y, line, font);
                }
                gfx.Dispose();
                if (!string.IsNullOrEmpty(PdfSecurityOptions.UserPassword)) {
                    document.SecuritySettings.UserPassword = PdfSecurityOptions.UserPassword;
                    if (PdfSecurityOptions.KeySize == EncryptionKeySize.EncryptKey256Bit)
                        document.SecurityHandler.SetEncryptionToV5();
                    else
                        document.SecurityHandler.SetEncryptionToV2With128Bits();
                    document.SecuritySettings.PermitPrint = PdfSecurityOptions.CanPrint;
                    document.SecuritySettings.PermitFullQualityPrint = PdfSecurityOptions.CanPrint;
                    document.SecuritySettings.PermitExtractContent = PdfSecurityOptions.CanCopyContent;
                    document.SecuritySettings.PermitModifyDocument = PdfSecurityOptions.CanEditContent;
                    document.SecuritySettings.PermitFormsFill = PdfSecurityOptions.CanFillFormFields;
                    document.SecuritySettings.PermitAssembleDocument = PdfSecurityOptions.CanAssembleDocument;
                }
                document.Save(outFile);
            }
        }

        /// <summary>Draws one line at y, on a new page when this one is full; returns the next line's y.</summary>
        private static double DrawLine(PdfDocument document, ref XGraphics gfx, double y, string line, XFont font)
        {
            if (y + font.Height > gfx.PageSize.Height - Margin) {
                gfx.Dispose();
                gfx = XGraphics.FromPdfPage(document.AddPage());
                y = Margin;
            }
            gfx.DrawString(line, font, XBrushes.Black, Margin, y + font.Height);
            return y + font.Height * 1.2;
        }

        private static string HtmlToText(string html)
        {
            string text = Regex.Replace(html ?? string.Empty, @"<(script|style)\b.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<\s*(br|/?(p|div|h[1-6]|li|tr|table|pre|ul|ol|title))\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
        }

        private class DejaVuFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo("DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                return File.ReadAllBytes(FontFile);
            }
        }
    }
}
