/*
 * Keeps one SQLite connection to terminal.db in the application's base directory and offers static
 * helpers to read rows, count rows, run a raw statement and insert-or-replace rows. Each helper
 * takes the same static lock, opens the shared connection, does its work and closes it again in a
 * finally block, so calls from several threads run one after another. Rows travel as dictionaries
 * keyed by column name. Database nulls come back as C# null.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;

namespace Terminal.Core
{
    // A simple database layer for client-side persistence.
    internal class Db
    {
        // Singleton vars
        private static Db instance = null;

        // Our connection to the database - NOTE: this is why there is no DbContext - the connection persists
        // throughout the lifetime of the application.
        private static SQLiteConnection connection;

        // Internal singleton instantiation
        public static Db Instance
        {
            // Builds the object on first read and returns that same object afterwards; the helpers
            // below are static and don't use it.
            get
            {
                if (instance == null)
                {
                    instance = new Db();
                }
                return instance;
            }
        }

        /// <summary>
        /// Runs once, before any static member is first used, so the connection object exists
        /// before the first query.
        /// </summary>
        static Db()
        {
            // Init the database & connection string
            connection = new SQLiteConnection(string.Format(
                "Data Source = {0}; Version = 3",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminal.db")
            ));
        }

        // Used for locking
        private static readonly object syncLock = new object();

        // Returns the first matching record, or null when nothing matches
        internal static Dictionary<string, object> FindFirst(string table, string where = null, Dictionary<string, object> args = null)
        {
            // Reads every matching row and then keeps the first; no ordering is added, so "first"
            // is whatever order SQLite returns.
            var results = Find(table, where, args);

            if (results.Count > 0)
            {
                // First record
                return results[0];
            }

            // No results
            return null;
        }

        internal static List<Dictionary<string, object>> Find(string table,
                        string where = null, Dictionary<string, object> args = null)
        {
            var ret = new List<Dictionary<string, object>>();

            // The lock spans the whole open-to-close cycle, so only one helper uses the shared
            // connection at a time.
            lock (syncLock)
            {
                // Start a connection
                connection.Open();

                try
                {
                    using (var command = new SQLiteCommand(connection))
                    {
                        // The where text is appended as raw SQL and may name parameters; with
                        // where "id = @id" and args {"id": 5} the query becomes "select * from T
                        // where id = @id" with @id bound to 5.
                        var query = "select * from " + table;
                        if (where != null)
                        {
                            query += " where " + where;
                        }

                        command.CommandText = query;

                        // Add our parameters
                        if (args != null)
                        {
                            foreach (var kvp in args)
                            {
                                // Don't allow sql injection
                                command.Parameters.Add(new SQLiteParameter("@" + kvp.Key, kvp.Value));
                            }
                        }

                        using (var sqlReader = command.ExecuteReader())
                        {
                            while (sqlReader.Read())
                            {
                                var row = new Dictionary<string, object>();

                                for (var i = 0; i < sqlReader.FieldCount; i++)
                                {
                                    var obj = sqlReader.GetValue(i);
                                    // DBNull is mapped to null so callers can test for missing
                                    // values with a plain null check.
                                    if (obj == DBNull.Value)
                                    {
                                        obj = null;
                                    }

                                    // Dictionary.Add throws when two result columns share a name,
                                    // as can happen with a join that selects the same column
                                    // twice.
                                    row.Add(sqlReader.GetName(i), obj);
                                }

                                ret.Add(row);
                            }

                            sqlReader.Close();
                        }
                    }
                }
                finally
                {
                    // Closing in finally means a failing query still leaves the connection closed,
                    // so the next call can open it again.
                    connection.Close();
                }
            }

            return ret;
        }

        // Execute & specific query
        internal static void Exec(string query)
        {
            lock (syncLock)
            {
                // Start a connection
                connection.Open();

                try
                {
                    using (var command = new SQLiteCommand(connection))
                    {
                        // The text runs as-is with no parameters, and the affected-row count is
                        // discarded.
                        command.CommandText = query;
                        command.ExecuteNonQuery();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        internal static long Count(string table)
        {
            long count = 0;

            lock (syncLock)
            {
                connection.Open();

                try
                {
                    using (var command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "select count(*) from " + table;
                        // Convert.ToInt64 turns the scalar count result into a long; an empty
                        // table gives 0.
                        count = Convert.ToInt64(command.ExecuteScalar());
                    }
                }
                finally
                {
                    connection.Close();
                }
            }

            return count;
        }

        // For now, we only support inserting & replacing
        internal static void Save(string table, List<Dictionary<string, object>> valuesList)
        {
            lock (syncLock)
            {
                connection.Open();

                try
                {
                    // Each dictionary runs as its own statement, so an error part way through
                    // leaves the rows before it already written. An empty list just opens and
                    // closes the connection.
                    foreach (var values in valuesList)
                    {
                        using (var command = new SQLiteCommand(connection))
                        {
                            var fields = new List<string>();
                            var args = new List<string>();

                            foreach (var val in values)
                            {
                                fields.Add(val.Key);

                                var arg = "@" + val.Key;
                                args.Add(arg);

                                command.Parameters.Add(new SQLiteParameter(arg, val.Value));
                            }

                            // For {"id": 1, "name": "a"} this builds "insert or replace into T
                            // (id, name) values (@id, @name)". A row that clashes on a unique key
                            // is replaced, and columns not listed take their defaults.
                            command.CommandText = "insert or replace into " + table + " (" + string.Join(", ", fields) + ") values (" +
                                                      string.Join(", ", args) + ")";

                            command.ExecuteNonQuery();
                        }
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
        }

        internal static void Save(string table, Dictionary<string, object> values)
        {
            // Wraps the single row in a list so both overloads share one code path.
            Save(table, new List<Dictionary<string, object>> { values });
        }
    }
}
