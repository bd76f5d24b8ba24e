/*
 * Exercises DDCRead's text extraction from PDF bytes and paths, from PPTX slide archives, and from
 * plain files read through ReadFileByIFilter. It also checks the failure reports each of these
 * gives. Inputs are built on the fly: PdfPig's builder writes a two-page PDF in memory, and Pptx
 * zips minimal slide XML into a per-instance temporary folder. The password-protected PDF is read
 * from the test output directory. Success is checked through the bool results and ref text, and
 * failures through the ref message strings and ErrorDetail fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using DDEngine;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

public class DDCReadTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own uniquely named
    /// temp folder, and fixed file names such as deck.pptx or two.pdf never collide between tests.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ddcread-" + Guid.NewGuid())).FullName;

    /// <summary>
    /// Both pages place their line at the same point in Helvetica 12, so the extracted text differs
    /// only in wording, and page order is what the PDF test's match checks.
    /// </summary>
    static byte[] TwoPagePdf()
    {
        PdfDocumentBuilder builder = new PdfDocumentBuilder();
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText("First page text", 12, new PdfPoint(50, 700), font);
        builder.AddPage(PageSize.A4).AddText("Second page text", 12, new PdfPoint(50, 700), font);
        return builder.Build();
    }

    /// <summary>
    /// Writes one ppt/slides/slideN.xml entry per argument, numbered from 1, with the text placed
    /// raw inside a single a:t run, so arguments must not contain XML markup characters. No other
    /// package parts are written.
    /// </summary>
    string Pptx(params string[] slides)
    {
        string path = Path.Combine(folder, "deck.pptx");
        // Disposing the archive before the path is returned writes the zip directory, so the file
        // is complete when ParsePPTX opens it.
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            for (int i = 0; i < slides.Length; i++)
            {
                using (StreamWriter writer = new StreamWriter(zip.CreateEntry("ppt/slides/slide" + (i + 1) + ".xml").Open()))
                {
                    writer.Write("<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>" + slides[i] + "</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>");
                }
            }
        }
        return path;
    }

    [Fact]
    public void PdfTextIsReadFromBytesAndFromPath()
    {
        byte[] pdf = TwoPagePdf();
        string path = Path.Combine(folder, "two.pdf");
        File.WriteAllBytes(path, pdf);

        using (DDCRead reader = new DDCRead())
        {
            string fromBytes = "", fromPath = "", message = "";
            Assert.True(reader.GetTextFromPDF(pdf, ref fromBytes, ref message, true));
            Assert.True(reader.GetTextFromPDF(path, ref fromPath, ref message, true));

            // \\s+ accepts whatever whitespace or line break the reader puts between the two
            // pages, but it still requires the first page's text to come before the second's.
            Assert.Matches("First page text\\s+Second page text", fromBytes);
            // Reading the saved file must give exactly the same string as reading the bytes it was
            // written from.
            Assert.Equal(fromBytes, fromPath);
        }
    }

    [Fact]
    public void PptxSlideTextIsRead()
    {
        ErrorDetail error = new ErrorDetail();
        // ParsePPTX reports through the ref ErrorDetail rather than a return flag, so success is
        // read from bIsSuccess.
        string text = new DDCRead().ParsePPTX(Pptx("Slide one", "Slide two"), ref error);

        Assert.True(error.bIsSuccess);
        Assert.Matches("Slide one\\s+Slide two", text);
    }

    [Fact]
    public void TextFileIsReadThroughIFilter()
    {
        string path = Path.Combine(folder, "note.txt");
        File.WriteAllText(path, "card 4111-1111-1111-1111\nsecond line");
        string message = "";

        // The digits and the line break must come back unchanged, with no trimming or normalising
        // of the plain text.
        Assert.Equal("card 4111-1111-1111-1111\nsecond line", new DDCRead().ReadFileByIFilter(path, ref message));
        Assert.Equal("", message);
    }

    [Fact]
    public void FailuresAreReported()
    {
        DDCRead reader = new DDCRead();
        string notPdf = Path.Combine(folder, "not.pdf");
        File.WriteAllText(notPdf, "plain text, not a PDF");

        string text = "", message = "";
        // Plain text under a .pdf name is rejected from bytes and from a path alike, each time
        // with some non-empty message whose wording is not fixed.
        Assert.False(reader.GetTextFromPDF(File.ReadAllBytes(notPdf), ref text, ref message, true));
        Assert.NotEqual("", message);
        message = "";
        Assert.False(reader.GetTextFromPDF(notPdf, ref text, ref message, true));
        Assert.NotEqual("", message);

        // protected.pdf has the user password "secret"
        string locked = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "protected.pdf");
        message = "";
        // For the encrypted file the exact message is fixed, and it is the same for both
        // overloads.
        Assert.False(reader.GetTextFromPDF(File.ReadAllBytes(locked), ref text, ref message, true));
        Assert.Equal("File cannot be processed.", message);
        message = "";
        Assert.False(reader.GetTextFromPDF(locked, ref text, ref message, true));
        Assert.Equal("File cannot be processed.", message);

        ErrorDetail error = new ErrorDetail();
        // A file that is not a zip archive must make ParsePPTX fail with a message; its return
        // value is ignored.
        reader.ParsePPTX(notPdf, ref error);
        Assert.False(error.bIsSuccess);
        Assert.NotNull(error.strErrorMessage);

        message = "";
        // A missing file yields an empty string, and the message names the file.
        Assert.Equal("", reader.ReadFileByIFilter(Path.Combine(folder, "missing.txt"), ref message));
        Assert.Contains("missing.txt", message);
    }
}
