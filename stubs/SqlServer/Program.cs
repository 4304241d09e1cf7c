// Stands in for Microsoft SQL Server, for the project's DAO (011 MSSQLDAO running GeneralDAO's
// statements): speaks enough TDS 7.4 for Mono's System.Data.SqlClient and hands each statement to
// SQLite (Microsoft.Data.Sqlite) on the database file named on the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// SqlServer --host &lt;address&gt; --port &lt;port&gt; --db &lt;sqlite file&gt; --schema &lt;schema.sql&gt;
        /// [--user &lt;login&gt; --password &lt;password&gt;]. A new database file gets the tables of the
        /// schema file; with --user, only that login and password are let in.
        /// </summary>
        public static int Main(string[] args)
        {
            var a = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
            foreach (string key in new[] { "host", "port", "db", "schema" })
                if (!a.ContainsKey(key))
                {
                    Console.Error.WriteLine("usage: SqlServer --host <address> --port <port> --db <sqlite file> --schema <schema.sql> [--user <login> --password <password>]");
                    return 2;
                }
            string cs = new SqliteConnectionStringBuilder { DataSource = a["db"] }.ToString();
            if (!File.Exists(a["db"]))
                using (var db = new SqliteConnection(cs))
                {
                    db.Open();
                    SqliteCommand cmd = db.CreateCommand();
                    cmd.CommandText = ToSqlite(File.ReadAllText(a["schema"]));
                    cmd.ExecuteNonQuery();
                }
            var listener = new TcpListener(IPAddress.Parse(a["host"]), int.Parse(a["port"]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint + ", database " + a["db"]);
            while (true)
            {
                var session = new Session(listener.AcceptTcpClient(), cs, a.GetValueOrDefault("user"), a.GetValueOrDefault("password"));
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        /// <summary>The T-SQL that the project's SQL holds and SQLite lacks: the (max) length of varbinary.</summary>
        public static string ToSqlite(string sql)
        {
            return Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        }
    }
}
