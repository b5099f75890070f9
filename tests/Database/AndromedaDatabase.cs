using System;
using System.Diagnostics;
using System.IO;
using Npgsql;

namespace Tests.Database
{
    /// <summary>
    /// The replacement database that stubs/Andromeda/start.sh started: puts its sample rows back and
    /// runs SQL for a test's own setup.
    /// </summary>
    public static class AndromedaDatabase
    {
        static string Port { get { return Environment.GetEnvironmentVariable("ANDROMEDA_PG_PORT") ?? "54329"; } }

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(AndromedaDatabase).Assembly.Location));
                // Climbs one folder at a time from the test assembly's folder until it reaches one
                // that holds the solution file.
                while (!File.Exists(Path.Combine(dir.FullName, "CMLEventSource.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static void Reset()
        {
            // ON_ERROR_STOP makes psql exit nonzero on the first failing statement, and the
            // exit-code check below relies on that.
            var psi = new ProcessStartInfo("psql",
                string.Format("-q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p {0} -U postgres -d andromeda -f \"{1}\"",
                    Port, Path.Combine(RepoRoot, "stubs", "Andromeda", "andromeda.sql")))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            // Keeps notices out of stderr, so stderr carries only warnings and errors.
            psi.EnvironmentVariables["PGOPTIONS"] = "-c client_min_messages=warning";
            using (Process psql = Process.Start(psi))
            {
                // Reads stderr to its end before waiting, so a full pipe cannot keep psql blocked
                // while this code waits for it to exit.
                string error = psql.StandardError.ReadToEnd();
                psql.WaitForExit();
                if (psql.ExitCode != 0)
                    throw new InvalidOperationException(error);
            }
        }

        public static object Scalar(string sql, params object[] args)
        {
            using (var con = new NpgsqlConnection(string.Format("Host=127.0.0.1;Port={0};Username=postgres;Database=andromeda", Port)))
            using (var command = new NpgsqlCommand(sql, con))
            {
                // Arguments are named p0, p1 and so on in order, matching @p0 and @p1 in the SQL.
                for (int i = 0; i < args.Length; i++)
                    command.Parameters.AddWithValue("p" + i, args[i]);
                con.Open();
                return command.ExecuteScalar();
            }
        }
    }
}
