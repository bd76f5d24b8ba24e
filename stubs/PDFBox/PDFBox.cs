// Replacement for the PDFBox for .NET members that DDCRead calls (PDDocument, PDFTextStripper,
// java.io.File). No registry serves PDFBox for .NET here; the reading is handed on to PdfPig.
using System;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;

namespace java.io
{
    public class File
    {
        internal readonly string path;

        public File(string path)
        {
            this.path = path;
        }
    }
}

namespace org.apache.pdfbox.pdmodel
{
    public class PDDocument : IDisposable
    {
        internal readonly PdfDocument document;

        private PDDocument(PdfDocument document)
        {
            this.document = document;
        }

        public static PDDocument load(byte[] input)
        {
            return open(() => PdfDocument.Open(input));
        }

        public static PDDocument load(java.io.File file)
        {
            return open(() => PdfDocument.Open(file.path));
        }

        /// <summary>
        /// A PDF whose user password is not empty is refused the way PDFBox refuses it
        /// </summary>
        private static PDDocument open(Func<PdfDocument> openDocument)
        {
            try
            {
                return new PDDocument(openDocument());
            }
            catch (PdfDocumentEncryptedException ex)
            {
                throw new System.IO.IOException("Cannot decrypt PDF, the password is incorrect", ex);
            }
        }

        public void close()
        {
            document.Dispose();
        }

        public void Dispose()
        {
            close();
        }
    }
}

namespace org.apache.pdfbox.text
{
    public class PDFTextStripper
    {
        /// <summary>
        /// The text of every page in order, one line a text line
        /// </summary>
        public string getText(pdmodel.PDDocument doc)
        {
            return string.Join(Environment.NewLine, doc.document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page))) + Environment.NewLine;
        }
    }
}
