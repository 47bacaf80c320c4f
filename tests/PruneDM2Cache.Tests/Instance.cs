/*
 * Gives each test a private instance under a fresh temp root: a registry folder holding one
 * instance file, a cache folder, a SQLite database built from the repository's schema, and a log
 * folder. Tests seed rows and settings with Sql and Setting and files with CacheFile, then call
 * Run or Start, which launch the built program with DM2_REGISTRY pointing at that registry folder.
 * Dispose removes the whole root. SqlServer launches a second built program on a free port once
 * for the "sql" collection, so instances given its port can connect, and IndexServer records the
 * HTTP requests the pruning program sends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

// The tests start the built programs, one at a time: a second PruneDM2Cache running beside one exits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PruneDM2Cache.Tests
{
    // A DM2 instance of its own for one test: settings, cache folder, SQLite file and log folder in a temp folder.
    sealed class Instance : IDisposable
    {
        /// <summary>
        /// Built swaps the test project's path segment in the base directory for another project's,
        /// for example &lt;repo&gt;/tests/PruneDM2Cache.Tests/bin/x/ becomes
        /// &lt;repo&gt;/src/PruneDM2Cache/bin/x/. Both projects must therefore be built with the
        /// same output layout, and the test binaries must sit under this segment, or IndexOf gives
        /// -1 and Substring throws.
        /// </summary>
        static readonly string Tests = Path.Combine("tests", "PruneDM2Cache.Tests");
        static readonly string Repo = AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.IndexOf(Tests));
        public static string Built(string project, string program) => Path.Combine(AppContext.BaseDirectory.Replace(Tests, project), program);

        public readonly string Root = Directory.CreateTempSubdirectory("prunedm2cache").FullName;
        public string Cache => Path.Combine(Root, "cache");
        /// <summary>
        /// The log is written by the program under Root/log, so this reads only after a run has
        /// created it.
        /// </summary>
        public string LogText => File.ReadAllText(Path.Combine(Root, "log", "PruneDM2Cache.log"));

        public Instance(int sqlPort = 0, string settings = "")
        {
            // The edge tests keep the default port 0, which no server answers, so they rely on the
            // SQLite file alone. A free port with nothing listening makes the connection fail on
            // purpose.
            string database = $"Data Source=127.0.0.1,{sqlPort};User ID=sa;Password=any;Connect Timeout=3";
            Directory.CreateDirectory(Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Cache);
            // The settings text is appended as extra key=value lines, so a test can add registry
            // keys such as EnableCIServerWarmup=true.
            File.WriteAllText(Path.Combine(Root, "registry", "Instance001"), $"CacheFolder={Cache}\nDBConnectionString={database}\n" +
                $"CommServDBConnectionString={database}\nDM2Database={Root}/dm2.db\nClientId=2\nLogFolder={Root}/log\nDebugLevel=5\n{settings}");
            // The schema is applied before anything else, so every later Sql, Setting and Scalar
            // call finds its tables.
            Sql(File.ReadAllText(Path.Combine(Repo, "stubs", "DM2Web", "schema.sql")));
        }

        public void Sql(string sql)
        {
            // Each call opens and closes its own connection with pooling off, so no handle stays
            // open on the database file while the program runs.
            using var connection = new SqliteConnection($"Data Source={Root}/dm2.db;Pooling=false");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }

        public object Scalar(string sql)
        {
            using var connection = new SqliteConnection($"Data Source={Root}/dm2.db;Pooling=false");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        /// <summary>
        /// INSERT OR REPLACE lets a later call for the same name overwrite the earlier value
        /// instead of adding a second row.
        /// </summary>
        public void Setting(string name, string value) => Sql($"INSERT OR REPLACE INTO setting VALUES ('{name}', '{value}')");

        // A cache file last written and read that many hours ago.
        public string CacheFile(string path, double hoursOld = 0, int size = 1)
        {
            // The path is relative to the cache folder, and any missing folders on the way are
            // created.
            string file = Path.Combine(Cache, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new byte[size]);
            // The times are set after the write, since writing the bytes would otherwise leave
            // them at now. A hoursOld of 30 dates both times 30 hours back.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-hoursOld));
            File.SetLastAccessTimeUtc(file, DateTime.UtcNow.AddHours(-hoursOld));
            return file;
        }

        public Process Start(string workFolder, params string[] args)
        {
            var start = new ProcessStartInfo(Built(Path.Combine("src", "PruneDM2Cache"), "PruneDM2Cache"), args)
            {
                // CreateDirectory also returns an existing folder, so a work folder such as
                // "other" need not exist beforehand.
                WorkingDirectory = Directory.CreateDirectory(workFolder).FullName,
                RedirectStandardOutput = true,
            };
            start.Environment["DM2_REGISTRY"] = Path.Combine(Root, "registry");
            return Process.Start(start);
        }

        // Runs PruneDM2Cache to its end and gives what it printed.
        public string Run(params string[] args)
        {
            using var process = Start(Root, args);
            // Output is read asynchronously before waiting, so a program that fills the pipe
            // cannot block on the unread output while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            bool ended = process.WaitForExit(60000);
            // After the 60-second limit the process is killed first, so a hung run does not
            // outlive the failed test.
            if (!ended)
                process.Kill();
            Assert.True(ended, "PruneDM2Cache did not end");
            return output.Result;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port. The listener is stopped before the
            // number is used, so the port is free at that moment but not held.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Deleting recursively also removes the database, the log and every cache file the test
        /// left.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);
    }

    // The SQL Server stand-in, started once for the tests that need a database connection.
    public sealed class SqlServer : IDisposable
    {
        /// <summary>
        /// The port is chosen before the process starts and is passed to it as its only argument.
        /// </summary>
        public readonly int Port = Instance.FreePort();
        readonly Process process;

        public SqlServer()
        {
            process = Process.Start(new ProcessStartInfo(Instance.Built(Path.Combine("stubs", "SqlServerStandIn"), "SqlServerStandIn"), Port.ToString()) { RedirectStandardOutput = true });
            // Attempts with tries 0 to 99 are caught and retried 100 ms apart. At tries 100 the
            // filter no longer matches, so after 101 attempts, about 10 seconds, the
            // SocketException leaves the constructor and the collection fails.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", Port);
                    // A successful TCP connect is taken as a sign that the server is ready.
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose() => process.Kill();
    }

    /// <summary>
    /// Every test class marked [Collection("sql")] shares this one SqlServer, which is built before
    /// the first of them and disposed after the last.
    /// </summary>
    [CollectionDefinition("sql")]
    public class SqlCollection : ICollectionFixture<SqlServer> { }
}

namespace PruneDM2Cache.Tests
{
    // An index server: a local HTTP server that answers every request with 200 and keeps "METHOD path body".
    sealed class IndexServer : IDisposable
    {
        /// <summary>
        /// HttpListener prefixes must end with a slash, hence the trailing one in the URL.
        /// </summary>
        public readonly string Url = $"http://127.0.0.1:{Instance.FreePort()}/";
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new();
        readonly HttpListener listener = new();

        public IndexServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // The background thread does not keep the test process alive. Once Close makes
            // GetContext throw, the exception is swallowed and the loop ends because IsListening
            // is then false.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        // A GET has an empty body, so its record ends in a space, as in "GET
                        // /warmup ". Closing the response without setting a status sends the
                        // default 200.
                        Requests.Enqueue($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {new StreamReader(context.Request.InputStream).ReadToEnd()}");
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }
}
