/*
 * Extracts plain text from office packages and PDFs. The zip-based readers open the archive at the
 * given path and select parts by their entry name. They load each part as XML with external
 * resolution turned off, and gather the values of elements with one local name. Each value gets a
 * leading newline, and the values are joined with another newline. Most failures are written into
 * the caller's ErrorDetail or error string, and the method still returns whatever text it had
 * built. PDF text comes from PDFBox's PDFTextStripper, other files go through FilterReader, and
 * Dispose releases a Component and a SafeHandle held as fields.
 */
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.text;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace DDEngine
{
    /// <summary>
    /// Holds no per-call state: each parse method opens and disposes its own archive or document,
    /// so only the Dispose fields live across calls.
    /// </summary>
    public class DDCRead : System.IDisposable
    {
        /// <summary>
        /// Set once Dispose(bool) has run, so a second call does nothing.
        /// </summary>
        private bool disposed;
        private System.ComponentModel.Component component = new System.ComponentModel.Component();
        /// <summary>
        /// Wraps a zero handle with ownsHandle true; SafeFileHandle treats zero as invalid, so
        /// disposing it releases nothing.
        /// </summary>
        private System.Runtime.InteropServices.SafeHandle handle = new Microsoft.Win32.SafeHandles.SafeFileHandle(System.IntPtr.Zero, true);

        /// <summary>
        /// Reads an .xlsx package: numeric cell values from every worksheet part, then the text
        /// elements of the part at loc, and returns them. Failures are written into ObjErrorDetails
        /// instead of being thrown.
        /// </summary>
        private string ParseDataXl(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string strText = "";
            // OpenRead sits outside the try, so a missing or unreadable file throws to the caller
            // instead of being recorded in ObjErrorDetails; the same holds in ParseData,
            // ParseDataDocx and ParseDataOds.
            ZipArchive zip = ZipFile.OpenRead(filePath);
            // Matches sheet parts such as xl/worksheets/sheet1.xml; relationship parts under
            // xl/worksheets/_rels end in .rels and are skipped. The query is lazy and runs against
            // this zip instance.
            IEnumerable<ZipArchiveEntry> entries = zip.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));

            try
            {
                foreach (var entry in entries)
                {
                    Stream Streamreader = entry.Open();
                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    // With no resolver, the reader does not fetch external DTDs or entities named
                    // in the part; every reader in the file sets this.
                    textReader.XmlResolver = null;
                    XDocument docS = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace n = docS.Root.Name.Namespace;

                    // Keeps only v elements whose cell has no t attribute, so shared-string,
                    // inline-string, boolean and error cells drop out and cells using the default
                    // numeric type remain. With the leading newline plus Join, values 1 and 2
                    // become NewLine, 1, NewLine, NewLine, 2.
                    IEnumerable<string> newValuesF = from t in docS.Descendants(n + "v")
                                                     where t.Parent.Attribute("t") == null
                                                     select Environment.NewLine + t.Value;

                    // The += appends each sheet's block directly after the previous one, in
                    // archive entry order.
                    strText += string.Join(Environment.NewLine, newValuesF.Select(p => p.ToString()).ToArray());
                    Streamreader.Dispose();
                    textReader.Dispose();
                }
                zip.Dispose();
                // The archive is closed and opened again before loc is looked up; the reassigned
                // zip is the one disposed after the catch.
                zip = ZipFile.OpenRead(filePath);

                entries = zip.Entries.Where(b => b.FullName == loc);
                // Exactly one entry must match; with none, this pass is skipped silently and only
                // the sheet values are returned.
                if (entries.Count() == 1)
                {
                    Stream Streamreader = entries.First().Open();
                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    textReader.XmlResolver = null;
                    XDocument doc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace ns = doc.Root.Name.Namespace;
                    // Collects every t element in the loc part's own root namespace and appends it
                    // after the sheet values.
                    IEnumerable<string> newValues = from t in doc.Descendants(ns + "t")

                                                    select Environment.NewLine + t.Value;

                    strText += string.Join(Environment.NewLine, newValues.Select(p => p.ToString()).ToArray());
                    Streamreader.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Nothing in this method sets bIsSuccess to true, and text gathered before the
                // exception is still returned.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            // Runs after both success and a caught exception, closing whichever archive zip last
            // referred to.
            zip.Dispose();
            return strText;
        }

        /// <summary>
        /// Reads the "p" elements, in the root's namespace, from the package part at loc, and
        /// returns them. Errors are reported through ObjErrorDetails.
        /// </summary>
        private string ParseData(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string strText = "";
            ZipArchive zip = ZipFile.OpenRead(filePath);
            // Entry names are compared exactly and case-sensitively, so loc must be the full path
            // inside the archive.
            IEnumerable<ZipArchiveEntry> data = zip.Entries.Where(b => b.FullName == loc);

            try
            {

                if (data.Count() == 1)
                {
                    Stream Streamreader = data.First().Open();
                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    textReader.XmlResolver = null;
                    XDocument doc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    XNamespace ns = doc.Root.Name.Namespace;
                    // Matches p elements in whatever namespace the root uses; a p element's Value
                    // joins all descendant text, so runs Hel and lo in one paragraph give Hello.
                    IEnumerable<string> newValues = from t in doc.Descendants(ns + "p")

                                                    select Environment.NewLine + t.Value;

                    // Uses = rather than +=, so the result holds only this part's paragraphs: the
                    // first is preceded by one newline and each later one by two.
                    strText = string.Join(Environment.NewLine, newValues.Select(p => p.ToString()).ToArray());
                    Streamreader.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            zip.Dispose();
            return strText;
        }

        /// <summary>
        /// Reads the "t" elements from the package part at loc, using the root's namespace, and
        /// returns them.
        /// </summary>
        private string ParseDataDocx(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string strText = "";
            ZipArchive zip = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> data = zip.Entries.Where(b => b.FullName == loc);

            try
            {

                if (data.Count() == 1)
                {
                    Stream Streamreader = data.First().Open();
                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    textReader.XmlResolver = null;

                    XDocument doc = XDocument.Load(textReader, LoadOptions.SetBaseUri);

                    XNamespace ns = doc.Root.Name.Namespace;
                    // Same flow as ParseData, but it collects t elements, so each value is a
                    // single text element rather than a whole paragraph.
                    IEnumerable<string> newValues = from t in doc.Descendants(ns + "t")

                                                    select Environment.NewLine + t.Value;

                    strText = string.Join(Environment.NewLine, newValues.Select(p => p.ToString()).ToArray());
                    Streamreader.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            zip.Dispose();
            return strText;
        }

        /// <summary>
        /// Reads text:p paragraphs from an OpenDocument part at loc and returns them.
        /// </summary>
        private string ParseDataOds(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string strText = "";
            ZipArchive zip = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> data = zip.Entries.Where(b => b.FullName == loc);

            try
            {

                if (data.Count() == 1)
                {
                    Stream Streamreader = data.First().Open();
                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    textReader.XmlResolver = null;
                    XDocument doc = XDocument.Load(textReader, LoadOptions.SetBaseUri);
                    // The text namespace is fixed rather than read from the root, because an
                    // OpenDocument part's root element is in a different namespace; p here means
                    // text:p.
                    XNamespace ns = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    IEnumerable<string> newValues = from t in doc.Descendants(ns + "p")

                                                    select Environment.NewLine + t.Value;

                    strText = string.Join(Environment.NewLine, newValues.Select(p => p.ToString()).ToArray());
                    Streamreader.Dispose();
                    textReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            zip.Dispose();
            return strText;
        }

        /// <summary>
        /// Walks every slide part of a .pptx file, counting slides in slideNumber, and returns the
        /// text of the slides. Any failure sets bIsSuccess to false with the exception message.
        /// </summary>
        public string ParsePPTX(string strFileName, ref ErrorDetail ObjErrorDetails)
        {
            int slideNumber = 0;
            string strText = "";
            StringBuilder sb = new StringBuilder();
            ZipArchive zip = null;

            try
            {
                // Unlike the other readers, opening the archive happens inside the try, so a bad
                // path is reported through ObjErrorDetails.
                zip = ZipFile.OpenRead(strFileName);

                // Slide parts are visited in archive entry order, which need not follow slide1,
                // slide2 numbering; .rels files under ppt/slides/_rels do not end in .xml and are
                // skipped.
                var files = zip.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));
                foreach (var entry in files)
                {
                    slideNumber++;

                    Stream Streamreader = entry.Open();


                    XmlTextReader textReader = new XmlTextReader(Streamreader);
                    textReader.XmlResolver = null;

                    XDocument doc = XDocument.Load(textReader, LoadOptions.SetBaseUri);

                    // Slide text sits in DrawingML t elements, so the namespace is fixed here
                    // instead of taken from the slide's root.
                    XNamespace ns = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    IEnumerable<string> newValues = from t in doc.Descendants(ns + "t")

                                                    select Environment.NewLine + t.Value;

                    // Slides are appended with no separator, so one slide's last value runs
                    // straight into the newline that starts the next slide's first value.
                    sb.Append(string.Join(Environment.NewLine, newValues.Select(p => p.ToString()).ToArray()));

                    Streamreader.Dispose();
                    textReader.Dispose();
                }
                strText = sb.ToString();
                sb.Clear();
                sb = null;
                // On success the archive is disposed here; the catch disposes it only if OpenRead
                // had returned.
                zip.Dispose();
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
                if (zip != null)
                {
                    zip.Dispose();
                }
            }
            return strText;
        }


        public string ReadFileByIFilter(string strFileName, ref string strErrorMessage)
        {
            string text = "";
            try
            {
                // Reads the whole file as text through FilterReader. On any exception only its
                // message is reported, and text stays empty unless ReadToEnd had already finished.
                using (TextReader tr = new EPocalipse.IFilter.FilterReader(strFileName))
                {
                    text = tr.ReadToEnd();
                    tr.Close();
                    tr.Dispose();
                }
            }
            catch (Exception ex)
            {
                strErrorMessage = ex.Message;
            }
            return text;

        }

        /// <summary>
        /// Loads the PDF from memory and extracts the text of all pages into strFileText. It
        /// returns true only when extraction and close both succeed; bIsThreadRunning is passed in
        /// but not read.
        /// </summary>
        public bool GetTextFromPDF(Byte[] inputfile, ref string strFileText, ref string strErrorMessage, bool bIsThreadRunning)
        {
            bool blnstatus = false;

            try
            {
                var strip = new PDFTextStripper();
                using (PDDocument doc = PDDocument.load(inputfile))
                {
                    // strFileText is assigned only here, so on failure it keeps the caller's
                    // value.
                    strFileText = strip.getText(doc);
                    inputfile = null;
                    doc.close();
                    if (strip != null)
                    {
                        strip = null;
                    }
                    blnstatus = true;
                }

                // After each successful extraction, the method forces a full collection and waits
                // for finalizers before returning.
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                // Encrypted PDFs that PDFBox cannot decrypt get a fixed message instead of the
                // library's text; every other failure passes its message through.
                if (ex.Message.Contains("Cannot decrypt PDF"))
                {
                    strErrorMessage = "File cannot be processed.";
                    blnstatus = false;
                }
                else
                {
                    strErrorMessage = ex.Message;
                    blnstatus = false;
                }

            }

            return blnstatus;


        }

        /// <summary>
        /// Same flow as the byte-array overload, but PDFBox opens the file itself from inputpath
        /// through a java.io.File.
        /// </summary>
        public bool GetTextFromPDF(string inputpath, ref string strFileText, ref string strErrorMessage, bool bIsThreadRunning)
        {
            bool blnstatus = false;

            try
            {
                var strip = new PDFTextStripper();
                java.io.File inputfile = new java.io.File(inputpath);
                using (PDDocument doc = PDDocument.load(inputfile))
                {

                    strFileText = strip.getText(doc);

                    doc.close();

                    if (strip != null)
                    {
                        strip = null;

                    }
                    blnstatus = true;
                }

                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Cannot decrypt PDF"))
                {
                    strErrorMessage = "File cannot be processed.";
                    blnstatus = false;
                }
                else
                {
                    strErrorMessage = ex.Message;
                    blnstatus = false;
                }

            }

            return blnstatus;
        }

        /// <summary>
        /// Swallows any exception from disposal or the forced collection, so Dispose never throws
        /// to its caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. The fields are released only when
        /// disposing is true; a false call just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    component.Dispose();
                    handle.Dispose();
                }

                disposed = true;
            }
        }

    }
}
