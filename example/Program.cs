// Does the part of a program that loads DDEngine: scans a file against a profile, or runs the
// SQL insertion of Exchange results until Enter.
//   DDEngine.Example.exe scan PROFILE.xml FILE
//   DDEngine.Example.exe exchange [PROFILE-NAME]
using System;
using System.IO;
using DDEngine;
using XMLManager;

class Program
{
    static void Main(string[] args)
    {
        // Scan mode needs exactly three arguments; a scan call with more or fewer falls through to
        // the usage line, as does any first argument other than scan or exchange.
        if (args.Length == 3 && args[0] == "scan")
        {
            Profile profile = (Profile)XMLParser.ParseXML(args[1], typeof(Profile));
            string text = "", message = "";
            using (DDCRead reader = new DDCRead())
            {
                // The extension is lower-cased before comparing, so FILE.PDF and file.pdf both
                // take the PDF branch; every other extension goes to the IFilter reader.
                if (Path.GetExtension(args[2]).ToLowerInvariant() == ".pdf")
                {
                    reader.GetTextFromPDF(args[2], ref text, ref message, true);
                }
                else if (Path.GetExtension(args[2]).ToLowerInvariant() == ".pptx")
                {
                    ErrorDetail readError = new ErrorDetail();
                    text = reader.ParsePPTX(args[2], ref readError);
                    // The PPTX reader reports failure through ErrorDetail, so its message is
                    // copied into message, letting the single check below cover all three readers.
                    message = readError.bIsSuccess ? "" : readError.strErrorMessage;
                }
                else
                {
                    text = reader.ReadFileByIFilter(args[2], ref message);
                }
            }
            // Any non-empty message ends the run before a DataDiscovery is made; the reader is
            // already disposed here, but text is a plain string and outlives it.
            if (message != "")
            {
                Console.WriteLine("Error: " + message);
                return;
            }
            ErrorDetail error = new ErrorDetail();
            string tempTag = "", dbTag = "";
            using (DataDiscovery discovery = new DataDiscovery(profile))
            {
                string scan = discovery.GetSensitiveInfo(text, ref error, ref tempTag, ref dbTag);
                if (!error.bIsSuccess)
                {
                    Console.WriteLine("Error: " + error.strErrorMessage);
                    return;
                }
                Console.WriteLine("Scan string: " + scan);
                Console.WriteLine("tempTag: " + tempTag);
                Console.WriteLine("DBTag: " + dbTag);
            }
        }
        else if (args.Length >= 1 && args[0] == "exchange")
        {
            // With no profile name, the SQLInsertion is built from "exchange" alone; with a name,
            // Profiles/NAME.xml is read relative to the program's base directory rather than the
            // working directory, and any arguments after the name are ignored.
            SQLInsertion insertion = args.Length == 1
                ? new SQLInsertion("exchange")
                : new SQLInsertion("exchange", (Profile)XMLParser.ParseXML(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Profiles", args[1] + ".xml"), typeof(Profile)));
            Console.WriteLine("SQL insertion running; the log is in Logs/. Press Enter to stop.");
            // Blocks until Enter is pressed; StopSQLInsertion runs only after that, so ending the
            // process any other way never calls it.
            Console.ReadLine();
            insertion.StopSQLInsertion();
        }
        else
        {
            Console.WriteLine("Usage: DDEngine.Example.exe scan PROFILE.xml FILE | exchange [PROFILE-NAME]");
        }
    }
}
