/*
 * Each test gets its own temporary folder, a random component name and a random PostgreSQL
 * database, so runs cannot collide. Dispose drops the database, deletes the folder and removes the
 * component's registry key. Batch writes JSON event files into a subfolder of Source, and Seed
 * stores events directly through DalEvents. Stored, ActivityLog and ErrorLog read back what the
 * mover produced: the database rows, the DT_INST registry value and the error log file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DataAccessLayer;
using DataMover;
using Microsoft.Win32;
using Npgsql;
using ParserInterfaces;
using Xunit;

// What the movers do, against a throwaway PostgreSQL database (PGHOST, PGUSER, PGPASSWORD), real files and Mono's registry
public class MoverTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "datamover-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured once so that equal Event arguments give identical JSON, which lets the duplicate
    /// tests repeat an event exactly.
    /// </summary>
    readonly DateTime now = DateTime.Now;
    readonly string component = "Test" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Connection settings come from PGHOST, PGUSER and PGPASSWORD, falling back to localhost and
    /// postgres/postgres.
    /// </summary>
    readonly DatabaseInfo db = new DatabaseInfo
    {
        ServerName = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost",
        DatabaseName = "datamover_" + Guid.NewGuid().ToString("N"),
        UserName = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres",
        Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "postgres"
    };
    string Source => Path.Combine(root, "Source");
    string ActivityKey => @"SOFTWARE\SysazoAuditor Suite\SysazoAuditor Suite\ActLogs\" + component;

    public MoverTests()
    {
        Directory.CreateDirectory(Source);
    }

    public void Dispose()
    {
        using (var connection = new NpgsqlConnection(ConnectionStringBuilder.BuildWithoutDatabase(db)))
        {
            connection.Open();
            // FORCE ends sessions still attached to the database, such as pooled Npgsql
            // connections, which would otherwise block the drop.
            new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db.DatabaseName}\" WITH (FORCE)", connection).ExecuteNonQuery();
        }
        Directory.Delete(root, true);
        // With false, no exception is raised if the key was never created.
        Registry.LocalMachine.DeleteSubKeyTree(ActivityKey, false);
    }

    /// <summary>
    /// The "s" format gives a whole-second local timestamp without an offset, so two calls with the
    /// same minutesAgo produce the same string.
    /// </summary>
    string Event(int minutesAgo, string who, string operation) =>
        $"{{\"When\":\"{now.AddMinutes(-minutesAgo):s}\",\"Who\":\"{who}\",\"ObjectName\":\"Payroll.xlsx\",\"ObjectType\":\"File\",\"Operation\":\"{operation}\"}}";

    /// <summary>
    /// Files are named events0.json, events1.json and so on. An empty DeleteFlag.txt marks the
    /// batch as finished.
    /// </summary>
    string Batch(string name, bool finished, params string[] files)
    {
        string folder = Path.Combine(Source, name);
        Directory.CreateDirectory(folder);
        for (int i = 0; i < files.Length; i++)
            File.WriteAllText(Path.Combine(folder, $"events{i}.json"), files[i]);
        if (finished)
            File.WriteAllText(Path.Combine(folder, "DeleteFlag.txt"), "");
        return folder;
    }

    void Seed(params string[] events)
    {
        var dal = new DalEvents(db);
        dal.CreateRepository();
        // The events are joined into the same JSON array shape that JsonEventParser reads.
        dal.SaveData(Newtonsoft.Json.JsonConvert.DeserializeObject<List<AuditEvent>>("[" + string.Join(",", events) + "]"));
    }

    List<AuditEvent> Stored() => new AuditEventDal(ConnectionStringBuilder.BuildWithDatabase(db)).Search().ToList();

    string ActivityLog() => (string)Registry.LocalMachine.OpenSubKey(ActivityKey + @"\Universal").GetValue("DT_INST");

    string ErrorLog() => File.ReadAllText(Path.Combine(root, "ErrorLogs", "ErrorLog.txt"));

    /// <summary>
    /// StopProcess is already true; the tests rely on that for MoveData to return on the test's own
    /// thread before they assert.
    /// </summary>
    FilesToDBMover Mover() => new FilesToDBMover(Source, db) { ComponentName = component, StopProcess = true };

    // read while the mover may write it: under Mono a reader that shares only reading makes the mover's write truncate the file and fail
    static string[] ReadShared(string file)
    {
        // FileShare.ReadWrite leaves the mover free to append while the file is read.
        // Encoding.Unicode matches the UTF-16 file written in the operations test, and splitting
        // on both CR and LF handles either line ending.
        using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), System.Text.Encoding.Unicode))
            return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Polls every 100 ms for at most 100 tries, about 10 seconds. On timeout it returns silently
    /// and lets the following assertions fail.
    /// </summary>
    static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
    }

    /// <summary>
    /// b1 is finished and b2 is not. One pass should store both events, hand both to FillList and
    /// report the component as stopped. It should also remove b1 entirely and empty b2 while
    /// keeping its folder.
    /// </summary>
    [Fact]
    public void MoveData_SavesNewEventsAndDeletesOnlyFinishedBatchFolders()
    {
        string finished = Batch("b1", true, "[" + Event(3, "alice", "Modified") + "]");
        string open = Batch("b2", false, "[" + Event(2, "bob", "Deleted") + "]");
        var handed = new List<AuditEvent>();
        string stopped = null;
        var mover = Mover();
        mover.FillList = events => handed.AddRange(events);
        mover.StopNotification += name => stopped = name;

        mover.MoveData("Universal");

        // Sorting by Who makes the check independent of row order, since the SELECT has no ORDER
        // BY.
        Assert.Equal(new[] { "alice", "bob" }, Stored().Select(e => e.Who).OrderBy(w => w));
        Assert.Equal(2, handed.Count);
        Assert.Equal(component, stopped);
        Assert.False(Directory.Exists(finished));
        Assert.Empty(Directory.GetFiles(open));
        Assert.StartsWith("Data Insertion Successful on : ", ActivityLog());
        // A second pass over the now-empty unfinished folder is expected to remove it.
        mover.MoveData("Universal");
        Assert.False(Directory.Exists(open));
    }

    [Fact]
    public void MoveData_DropsEventsAlreadySeen()
    {
        // alice is stored beforehand and appears again in b1, and bob appears in both b1 and b2,
        // each repeat field-for-field identical. The expected result is one row per person.
        Seed(Event(9, "alice", "Modified"));
        Batch("b1", false, "[" + Event(9, "alice", "Modified") + "," + Event(8, "bob", "Read") + "]");
        var mover = Mover();
        mover.MoveData("Universal");
        Batch("b2", false, "[" + Event(8, "bob", "Read") + "," + Event(7, "carol", "Created") + "]");
        mover.MoveData("Universal");

        Assert.Equal(new[] { "alice", "bob", "carol" }, Stored().Select(e => e.Who).OrderBy(w => w));
    }

    [Fact]
    public void MoveData_KeepsEventsInTempStorageWhileTheDatabaseIsDown()
    {
        // Saved so the real password can be restored later in the test.
        string password = db.Password;
        db.Password = "wrong";
        Batch("b1", true, "[" + Event(1, "alice", "Modified") + "]");
        var mover = Mover();
        mover.MoveData("Universal");

        // The test expects the parked batch as an XML file in a TempStorage folder beside Source.
        string tempStorage = Path.Combine(root, "TempStorage");
        Assert.Single(Directory.GetFiles(tempStorage, "*.xml"));
        Assert.StartsWith("Data Insertion failed on : ", ActivityLog());
        Assert.Contains("Database operation failed", ErrorLog());

        db.Password = password;
        db.InfoUpdated = true;
        mover.MoveData("Universal");
        // Polled rather than asserted at once, allowing the move out of TempStorage to finish
        // after MoveData returns.
        WaitFor(() => Directory.GetFiles(tempStorage).Length == 0);

        Assert.Empty(Directory.GetFiles(tempStorage));
        Assert.Equal("alice", Stored().Single().Who);
    }

    [Fact]
    public void XMLToDBMover_MovesReadableFilesDeletesUnreadableOnesKeepsUnsaved()
    {
        string folder = Path.Combine(root, "Parked");
        var parked = new TempStorageDal(folder);
        parked.CreateRepository();
        parked.SaveData(new[] { new AuditEvent { When = new DateTime(2026, 12, 10, 9, 15, 0), Who = "alice", Operation = "Modified" } });
        // An empty file makes XmlSerializer throw, so XMLParser yields null. The test expects that
        // to be logged as an ArgumentNullException and the file deleted anyway.
        File.WriteAllText(Path.Combine(folder, "broken.xml"), "");
        // Nothing else in this test creates the database, so InfoUpdated is set to have the mover
        // create the repository.
        db.InfoUpdated = true;

        new XMLToDBMover(folder, db) { ComponentName = component }.MoveData("Universal");

        Assert.Equal("alice", Stored().Single().Who);
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Contains("ArgumentNullException", ErrorLog());
        Assert.StartsWith("Data Insertion Successful on : ", ActivityLog());

        parked.SaveData(new[] { new AuditEvent { When = DateTime.Now, Who = "bob" } });
        // Clone is a shallow MemberwiseClone, so changing the copy's Password leaves db intact for
        // Dispose to drop the database.
        var down = (DatabaseInfo)db.Clone();
        down.Password = "wrong";
        new XMLToDBMover(folder, down) { ComponentName = component }.MoveData("Universal");
        // The batch that could not be saved must stay in the folder.
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public void MoveDataDelayed_DropsEventsStoredInTheLast65Minutes()
    {
        // alice, 60 minutes old, is already stored and arrives again alongside bob. The test
        // expects alice stored once and the finished batch folder removed.
        Seed(Event(60, "alice", "Modified"));
        Batch("b1", true, "[" + Event(60, "alice", "Modified") + "," + Event(5, "bob", "Read") + "]");

        Mover().MoveDataDelayed("Universal");

        Assert.Equal(new[] { "alice", "bob" }, Stored().Select(e => e.Who).OrderBy(w => w));
        Assert.Empty(Directory.GetDirectories(Source));
    }

    [Fact]
    public void MoveData_AppendsNewOperationsToTheOperationsFile()
    {
        // The operations file lives in a UA folder beside the entry assembly and is written as
        // UTF-16. Dispose does not cover it, hence the manual delete at the end.
        string ua = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "UA");
        string operationsFile = Path.Combine(ua, "UAOperations.txt");
        Directory.CreateDirectory(ua);
        File.WriteAllLines(operationsFile, new[] { "Modified" }, System.Text.Encoding.Unicode);
        // No batch is written, so the operations expected in the file come from the rows already
        // stored. Renamed should be appended once, and the existing Modified should not be
        // repeated.
        Seed(Event(2, "alice", "Modified"), Event(1, "bob", "Renamed"));

        Mover().MoveData("Universal");
        WaitFor(() => ReadShared(operationsFile).Contains("Renamed"));

        var operations = ReadShared(operationsFile);
        Assert.Contains("Renamed", operations);
        Assert.Single(operations, "Modified");
        Directory.Delete(ua, true);
    }

    [Fact]
    public void MoveData_LogsAndDeletesAnUnreadableEventFile()
    {
        // One file is not JSON. Its error should be logged and both files deleted, and the valid
        // event should still be stored.
        string folder = Batch("b1", false, "{ not json", "[" + Event(1, "alice", "Modified") + "]");

        Mover().MoveData("Universal");

        Assert.Empty(Directory.GetFiles(folder));
        Assert.Contains("JsonReaderException", ErrorLog());
        Assert.Equal("alice", Stored().Single().Who);
    }
}
