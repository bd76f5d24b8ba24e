/*
 * Runs SQLInsertion against a TdsServer on loopback whose journal file collects the databases,
 * tables, statements and bulk rows it is sent. The Exchange helpers write profiles whose
 * connection strings point at that server, lay out the ExchCache folders, build result records and
 * error dumps, and poll the journal and the DDEngine log until expected text appears. One class
 * fixture shares the server and a file-server SQLInsertion across the database tests. The
 * down-server test instead uses a port with no listener and inspects the Failed folder.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DDEngine;
using SqlServerStandIn;
using XMLManager;
using Xunit;

/// <summary>
/// The SQL Server stand-in and the folders next to DDEngine.dll that SQLInsertion works in
/// </summary>
public static class Exchange
{
    public static readonly string Folder = Path.GetDirectoryName(typeof(SQLInsertion).Assembly.Location);
    /// <summary>
    /// Tests read this log from a recorded length onward, so only lines written during that test
    /// are checked.
    /// </summary>
    public static readonly string Log = Path.Combine(Folder, "Logs", "DDEngine_exchange_SQLInsertion.txt");

    public static string Cache(params string[] parts)
    {
        // Cache("PR", "Success") gives Folder\\DDCModule\\ExchCache\\PR\\Success; with no parts it
        // is the cache root.
        return Path.Combine(new[] { Folder, "DDCModule", "ExchCache" }.Concat(parts).ToArray());
    }

    /// <summary>
    /// Writes Profiles\name.xml pointing at the server on this machine, clears the profile's caches, and returns the profile
    /// </summary>
    public static Profile WriteProfile(string name, int port)
    {
        // The password is "secret": base64 of its AES bytes under the all-zero key and vector
        string xml = "<profile><name>" + name + "</name><dbconnectionstring><![CDATA[<server>127.0.0.1," + port + "</server><database>DDC_Test</database><user>sa</user><password>4gLIrZreSUl9LCrYSPMJzw==</password><integratedsecurity>0</integratedsecurity>]]></dbconnectionstring></profile>";
        string path = Path.Combine(Folder, "Profiles", name + ".xml");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, xml);
        // Deleting both the profile's cache and its TempFileServer cache drops records left by
        // earlier runs, so every file seen later was written by the current test.
        foreach (string cache in new[] { Cache(name), Cache("TempFileServer", name) })
        {
            if (Directory.Exists(cache))
            {
                Directory.Delete(cache, true);
            }
        }
        return (Profile)XMLParser.ParseXML(path, typeof(Profile));
    }

    /// <summary>
    /// Creates a SQLInsertion outside xunit's synchronization context, as a service would: its background
    /// worker runs until StopSQLInsertion, and xunit would otherwise wait for it to end
    /// </summary>
    public static SQLInsertion Start(Func<SQLInsertion> create)
    {
        SynchronizationContext context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            return create();
        }
        finally
        {
            // The previous context is restored even if construction throws, so later test code
            // still runs under xunit's context.
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    /// <summary>
    /// Builds one record on a single line. The modified parameter lets a test pass NULL, and Count
    /// 2 with MonatoryLevel 10 is what the tests expect to see as 2,20 in the insert.
    /// </summary>
    public static string Record(string guid, string modified = "2026_12_01_10_15_00")
    {
        return "<PatterExchnCollection><ServerName>EXCH01</ServerName><MailboxName>alice</MailboxName><Subject>Mail " + guid + " & more</Subject><MailPath>\\Inbox\\" + guid + "</MailPath><GUID>" + guid + "</GUID><ProfileId>7</ProfileId><LastModificationTime>" + modified + "</LastModificationTime><LastAccessedTime>2026_12_02_09_00_30</LastAccessedTime><Patterns><PatternExchDDC><Name>Credit Card Number</Name><Count>2</Count><RiskLevel>5</RiskLevel><MonatoryLevel>10</MonatoryLevel><strTempletesValue>PCI DSS</strTempletesValue></PatternExchDDC></Patterns></PatterExchnCollection>";
    }

    public static void DumpError(SQLInsertion insertion, string guid)
    {
        // The guid is reused in the mail path, the angle-bracketed item id and the subject, so
        // each dump can be found in the journal by it. The error time is fixed so that the journal
        // line can be matched exactly.
        insertion.DumpExchError("Exchange", "AGENT01", "\\Inbox\\" + guid, "Cannot open item", new DateTime(2026, 12, 5, 14, 30, 0), "High", "EXCH01", 7, "<" + guid + ">", "Subject " + guid, "alice", 0, 0, "", "", DateTime.Now);
    }

    public static string ReadShared(string path, long from = 0)
    {
        if (!File.Exists(path))
        {
            return "";
        }
        // ReadWrite and Delete sharing let the file be read while another writer still holds it
        // open.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            // Math.Min caps a recorded offset at the current length, so a file that has since
            // shrunk reads as empty.
            stream.Position = Math.Min(from, stream.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    public static void WaitFor(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        // Polls every 500 ms until the condition holds or the deadline passes, then checks once
        // more, so a late success still passes and a timeout fails with the wait length in the
        // message.
        while (!condition() && DateTime.Now < end)
        {
            Thread.Sleep(500);
        }
        Assert.True(condition(), "still waiting after " + seconds + " s");
    }

    public static int Count(string text, string part)
    {
        // Splitting on the part yields one more piece than there are non-overlapping occurrences:
        // "a,b,c" split on "," gives 3 pieces, so the count is 2.
        return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
    }
}

/// <summary>
/// IClassFixture makes xunit build one StandIn for all tests of this class and dispose it after the
/// last one.
/// </summary>
public class SQLInsertionTests : IClassFixture<SQLInsertionTests.StandIn>
{
    /// <summary>
    /// The stand-in, and a file-server SQLInsertion whose first round has created DDC_Test and its tables
    /// </summary>
    public class StandIn : IDisposable
    {
        public readonly TdsServer Server;
        public readonly string Journal = Path.Combine(Exchange.Folder, "journal.txt");
        public readonly SQLInsertion FileServer;
        public readonly string FileServerSetup;

        public StandIn()
        {
            // The journal is removed before the server starts, so Text shows only this fixture's
            // traffic.
            File.Delete(Journal);
            Server = new TdsServer(0, Journal);
            Server.Start();
            Exchange.WriteProfile("FS", Server.Port);
            Directory.CreateDirectory(Exchange.Cache("TempFileServer", "FS"));
            // The log length before construction marks where FileServerSetup begins, so it holds
            // only what the constructor logged.
            long logLength = File.Exists(Exchange.Log) ? new FileInfo(Exchange.Log).Length : 0;
            // Given no profile, this SQLInsertion is expected to pick up the FS profile written
            // above; its TempFileServer cache folder exists before it starts.
            FileServer = Exchange.Start(() => new SQLInsertion("exchange"));
            FileServerSetup = Exchange.ReadShared(Exchange.Log, logLength);
            // The database setup appears in the journal only after construction returns, so the
            // fixture waits up to 30 s for the last table.
            Exchange.WaitFor(() => Text.Contains("CREATED TABLE [DDC_Test] ExchangeServerDetails"), 30);
        }

        public string Text { get { return Exchange.ReadShared(Journal); } }

        public void Dispose()
        {
            // Stops the file-server insertion, which a test may already have stopped, and then the
            // server.
            FileServer.StopSQLInsertion();
            Server.Stop();
        }
    }

    readonly StandIn standIn;

    public SQLInsertionTests(StandIn standIn)
    {
        this.standIn = standIn;
    }

    [Fact]
    public void CachedResultsAndErrorsReachTheDatabaseUntilStopped()
    {
        // Two records go into the FS Success cache and two into PR's, so the wait below ends only
        // after both insertions have consumed their files.
        File.WriteAllText(Path.Combine(Exchange.Cache("TempFileServer", "FS", "Success"), "fs.exch"), Exchange.Record("G-1") + Environment.NewLine + Exchange.Record("G-2") + Environment.NewLine);
        Profile profile = Exchange.WriteProfile("PR", standIn.Server.Port);
        Directory.CreateDirectory(Exchange.Cache("PR", "Success"));
        File.WriteAllText(Path.Combine(Exchange.Cache("PR", "Success"), "pr.exch"), Exchange.Record("G-3") + Environment.NewLine + Exchange.Record("G-4") + Environment.NewLine);

        SQLInsertion withProfile = Exchange.Start(() => new SQLInsertion("exchange", profile));
        Exchange.DumpError(withProfile, "E-1");
        Exchange.DumpError(withProfile, "E-2");

        // The wait needs both error rows in bulk inserts and both Success folders emptied of .exch
        // files, allowing up to 150 s.
        Exchange.WaitFor(() => Exchange.Count(standIn.Text, "BULK ROW [DDC_Test] tblExchErrorInfo") == 2
            && !Directory.EnumerateFiles(Exchange.Cache("TempFileServer", "FS", "Success"), "*.exch").Any()
            && !Directory.EnumerateFiles(Exchange.Cache("PR", "Success"), "*.exch").Any(), 150);

        string journal = standIn.Text;
        Assert.Contains("Component Intialize", standIn.FileServerSetup);
        Assert.DoesNotContain("Function Name : SQLInsertion , Error", standIn.FileServerSetup);
        Assert.Contains("CREATED DATABASE DDC_Test", journal);
        Assert.Contains("CREATED TABLE [DDC_Test] tblExchangeSensitiveData", journal);
        Assert.Contains("CREATED TABLE [DDC_Test] tblExchErrorInfo", journal);
        foreach (string guid in new[] { "G-1", "G-2", "G-3", "G-4" })
        {
            // Each record's underscore-form modification time must reach the insert as a yyyyMMdd
            // HH:mm:ss literal.
            Assert.Contains("Values ('20261201 10:15:00',N'\\Inbox\\" + guid + "', N'Credit Card Number', N'10', N'', ", journal);
            // 2,20 are the count and the count times MonatoryLevel, 2 × 10.
            Assert.Contains("N'EXCH01',N'Low',N'Mail " + guid + " & more',N'alice',7,N'" + guid + "','20261202 09:00:30',2,20,N'PCI DSS');", journal);
        }
        Assert.Contains("insert into ExchangeServerDetails([ExchangeServer]) Values(@ExchangeServer)", journal);
        Assert.Contains("@ExchangeServer=N'EXCH01'", journal);
        Assert.Contains("ClassifierType=N'Exchange', AgentServer=N'AGENT01', MailPath=N'\\Inbox\\E-1', ErrorMessage=N'Cannot open item', ErrorTime=2026-12-05 14:30:00, Criticality=N'High', ExchangeServer=N'EXCH01', ProfileId=7, ItemGUID=N'E-1'", journal);
        Assert.Contains("ItemGUID=N'E-2', Subject=N'Subject E-2', MailboxName=N'alice'", journal);
        // No PR record may have been moved to the Failed folder.
        Assert.Empty(Directory.EnumerateFiles(Exchange.Cache("PR", "Failed")));

        using (SqlConnection connection = new SqlConnection("Data Source=127.0.0.1," + standIn.Server.Port + ";Initial Catalog=DDC_Test;User ID=sa;Password=secret"))
        {
            connection.Open();
            // Querying through SqlClient with the profile's password checks that the server holds
            // the two error rows; COUNT(*) comes back as an int, so it compares equal to 2.
            Assert.Equal(2, new SqlCommand("SELECT COUNT(*) FROM tblExchErrorInfo", connection).ExecuteScalar());
        }

        // After both insertions are stopped, the new log lines must hold exactly two Enter in
        // RunWorkerCompleted entries and no Run in RunWorkerCompleted entry.
        long logLength = new FileInfo(Exchange.Log).Length;
        withProfile.StopSQLInsertion();
        standIn.FileServer.StopSQLInsertion();
        Exchange.WaitFor(() => Exchange.Count(Exchange.ReadShared(Exchange.Log, logLength), "Enter in RunWorkerCompleted") == 2, 90);
        Assert.DoesNotContain("Run in RunWorkerCompleted", Exchange.ReadShared(Exchange.Log, logLength));
    }

    [Fact]
    public void RecordsHandedToSendExchDataToSQLReachTheDatabase()
    {
        SQLInsertion sender = Exchange.Start(() => new SQLInsertion("exchange", Exchange.WriteProfile("SEND", standIn.Server.Port)));

        // A blank line between records and NULL as a modification time are both accepted: S-3 is
        // inserted with a NULL time literal.
        sender.SendExchDataToSQL(Exchange.Record("S-1") + Environment.NewLine + Environment.NewLine + Exchange.Record("S-3", "NULL") + Environment.NewLine + Exchange.Record("S-2"));

        // Only 10 s are allowed, and SEND's Success folder must be empty afterwards.
        Exchange.WaitFor(() => standIn.Text.Contains("N'S-1','20261202 09:00:30',2,20,N'PCI DSS');") && standIn.Text.Contains("Values (NULL,N'\\Inbox\\S-3'") && standIn.Text.Contains("N'S-2','20261202 09:00:30',2,20,N'PCI DSS');")
            && !Directory.EnumerateFiles(Exchange.Cache("SEND", "Success")).Any(), 10);

        long logLength = new FileInfo(Exchange.Log).Length;
        // Text that is not a record is expected to be logged as a SendExchDataToSQL error rather
        // than thrown.
        sender.SendExchDataToSQL("not a record");
        Assert.Contains("Function Name : SendExchDataToSQL , Error :", Exchange.ReadShared(Exchange.Log, logLength));
    }
}

public class SQLInsertionServerDownTests
{
    [Fact]
    public void ErrorsStayInTheFailedFolderWhileTheServerIsDown()
    {
        // Binding to port 0 gets a free port from the system, and stopping the listener leaves
        // nothing listening there, so connections to it are refused.
        TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
        unused.Start();
        int port = ((IPEndPoint)unused.LocalEndpoint).Port;
        unused.Stop();
        long logLength = File.Exists(Exchange.Log) ? new FileInfo(Exchange.Log).Length : 0;

        SQLInsertion down = Exchange.Start(() => new SQLInsertion("exchange", Exchange.WriteProfile("DOWN", port)));
        Exchange.DumpError(down, "D-1");

        // Up to 240 s are allowed for SQLInsertion to log that the central SQL server is not
        // running.
        Exchange.WaitFor(() => Exchange.ReadShared(Exchange.Log, logLength).Contains("Central SQL Running : False"), 240);
        // Exactly one file must remain in DOWN's Failed folder, holding the error with its item id
        // between LEP_SEP separators.
        Assert.Contains("<LEP_SEP>D-1<LEP_SEP>", File.ReadAllText(Directory.EnumerateFiles(Exchange.Cache("DOWN", "Failed")).Single()));
    }
}
