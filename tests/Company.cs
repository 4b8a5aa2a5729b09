/*
 * Gives each test its own company database and, when mail is needed, a local mail server. Company
 * makes a unique temporary folder, makes it the current directory and runs the Tools program's
 * Main there to install the SQLite database. After that, Execute, Rows, Scalar and SetParameter
 * each open a new connection to that file for every call, and Dispose leaves the folder and
 * deletes it. MailServer starts a Python mail server on a random loopback port, waits for it to
 * report ready and writes the robot's mail parameters into the company, so it is created after the
 * Company whose folder and parameters it uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norvotor.Tests
{
    /// <summary>A fresh working folder with the company database that the Tools program installs.</summary>
    public sealed class Company : IDisposable
    {
        /// <summary>
        /// Names the database for the add-on and robot connections. The SQLite file that Open reads
        /// carries the same name, SBODemo_US_53.sqlite, inside Folder.
        /// </summary>
        public const string CONNECTION_STRING = "CompanyDB=SBODemo_US_53";

        public Company()
        {
            // Mono's MailMessage leaves an attachment's file open until its finalizer runs, and each robot run
            // writes the same report file: let an earlier run's file go first.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // A dashless Guid keeps each test's folder apart, so leftovers that an earlier Dispose
            // failed to delete never meet this test.
            Folder = Path.Combine(Path.GetTempPath(), "norvotor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            // The current directory is set before Tools runs so that the database it installs
            // lands in Folder, where Open looks for it. The current directory is process-wide,
            // which is one reason the tests are not run in parallel.
            Environment.CurrentDirectory = Folder;
            RunProgram("Fensanix.Sbo.Garratec.Norvotor.Tools");
        }

        public string Folder { get; }

        /// <summary>Runs a program's Main, as mono would start it, in the working folder.</summary>
        public static void RunProgram(string assemblyName, params string[] args) =>
            System.Reflection.Assembly.Load(assemblyName).EntryPoint.Invoke(null, new object[] { args });

        /// <summary>
        /// Runs the SQL on a fresh connection. The tests pass several semicolon-separated
        /// statements in one call.
        /// </summary>
        public void Execute(string sql)
        {
            using (var connection = Open())
            using (var command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every row as an object array in column order and turns DBNull into null, so
        /// asserts can compare against null. Counts such as COUNT(*) come back as long, hence the
        /// 2L and 1L expected in the tests.
        /// </summary>
        public List<object[]> Rows(string sql)
        {
            using (var connection = Open())
            using (var command = new SqliteCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values.Select(v => v is DBNull ? null : v).ToArray());
                }
                return rows;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// </summary>
        public object Scalar(string sql) => Rows(sql).Select(r => r[0]).FirstOrDefault();

        private SqliteConnection Open()
        {
            // Default Timeout=30 sets a 30-second default for commands on this connection. Each
            // caller closes the connection through its using block.
            var connection = new SqliteConnection("Data Source=" + Path.Combine(Folder, "SBODemo_US_53.sqlite") + ";Default Timeout=30");
            connection.Open();
            return connection;
        }

        /// <summary>
        /// A null value writes SQL NULL, and any other value is wrapped in single quotes as given.
        /// A parameter code that matches no row updates nothing.
        /// </summary>
        public void SetParameter(string parameterCode, string value) =>
            Execute("UPDATE PMX_EXPA SET Value = " + (value == null ? "NULL" : "'" + value + "'") + " WHERE ParameterCode = '" + parameterCode + "'");

        public void Dispose()
        {
            // Moves out of the folder before deleting it. An IOException, for example from a file
            // still held open, is ignored and leaves the folder behind.
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>The stubs/ mail server on a loopback port; the robot's mail parameters point at it.</summary>
    public sealed class MailServer : IDisposable
    {
        /// <summary>
        /// The Python server process, killed in Dispose.
        /// </summary>
        private readonly Process m_process;

        public MailServer(Company company)
        {
            MailDir = Path.Combine(company.Folder, "mail");
            // Picks a random port from 20000 to 39999, which the robot reaches through PLRB_MH.
            var port = 20000 + new Random().Next(20000);
            var script = Path.Combine(RepositoryFolder, "stubs", "mail", "mailserver.py");
            m_process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"{script} --port {port} --maildir {MailDir} --user robot --password secret --certdir {Path.Combine(company.Folder, "tls")}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its first line, so no mail is sent before the server
            // is ready. Any first line other than "ready" fails the test.
            Assert.Equal("ready", m_process.StandardOutput.ReadLine());
            // Accepts every server certificate, so the TLS handshake with the certificate the
            // server creates in the tls folder succeeds. Dispose resets the callback to null.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // Points the robot's mail host, sender, recipients (two, separated by ';'), user name
            // and password parameters at this server.
            company.SetParameter("PLRB_MH", "localhost:" + port);
            company.SetParameter("PLRB_MSF", "robot@norvotor.example");
            company.SetParameter("PLRB_MR", "sales@customer.example;planning@customer.example");
            company.SetParameter("PLRB_MUN", "robot");
            company.SetParameter("PLRB_MPW", "secret");
        }

        public string MailDir { get; }

        public static string RepositoryFolder
        {
            get
            {
                // Climbs from the test output folder until it finds Directory.Build.props. TrimEnd
                // strips a trailing '/', so GetDirectoryName moves up a level rather than only
                // dropping the slash.
                var folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(folder, "Directory.Build.props"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
                return folder;
            }
        }

        /// <summary>
        /// Treats each file in the maildir's new folder as one received message. Returns an empty
        /// array when that folder does not exist yet.
        /// </summary>
        public string[] Messages() =>
            Directory.Exists(Path.Combine(MailDir, "new")) ? Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).ToArray() : new string[0];

        public void Dispose()
        {
            // Resets the process-wide callback first, then stops the server and waits for the
            // process to exit.
            ServicePointManager.ServerCertificateValidationCallback = null;
            m_process.Kill();
            m_process.WaitForExit();
        }
    }
}
