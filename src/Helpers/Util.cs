/*
 * Runs MySQL queries and parses request filter strings. Most SqlData methods take an optional
 * connection string and fall back to the "ConString" configuration entry when it is null or empty.
 * They open a fresh connection, run one statement and dispose the connection before returning a
 * DataTable, a DTable, a scalar or an affected-row count. Overloads that receive a command attach
 * it to that new connection, while those handed a connection, or a command that already has one,
 * use the caller's connection without disposing it. Util adds a SHA-256 Base64 hash and a parser
 * that turns "key:value;key:value" text into a dictionary.
 */
using Aldabex.Helpers;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Http;

namespace Aldabex.PollStudio.Helpers
{
    public static class SqlData     
    {
        /// <summary>
        /// The configuration is read on every access. A missing "ConString" entry fails here with
        /// an exception on first use, not at startup.
        /// </summary>
        public static string ConString
        {
            get
            {
                return System.Configuration.ConfigurationManager.ConnectionStrings["ConString"].ConnectionString;
            }
        }

        /// <summary>
        /// Opens the connection only when it is not already Open, so a caller-supplied connection
        /// that is already open is reused as it is.
        /// </summary>
        private static void CheckConnection(MySql.Data.MySqlClient.MySqlConnection con)
        {

            if (con.State != System.Data.ConnectionState.Open)
            {
                con.Open();
            }
        }
        public static System.Data.DataTable Select(string Query, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(Query, conDb))
                {
                    da.SelectCommand.CommandTimeout = 999999999;
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        public static System.Data.DataTable Select(MySql.Data.MySqlClient.MySqlCommand cmd)
        {
            // A command without a connection goes to the overload below, which gives it a new
            // connection from ConString. Otherwise the command runs on its own connection, and
            // this method does not dispose it.
            if (cmd.Connection == null) return Select(cmd, ConString);

            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
            {
                da.Fill(dt);
                return dt;
            }
        }

        public static System.Data.DataTable Select(MySql.Data.MySqlClient.MySqlCommand cmd, string conString)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                cmd.Connection = conDb;
                using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        /// <summary>
        /// Takes the same steps as Select(cmd, conString), except that the connection string may be
        /// left out.
        /// </summary>
        public static System.Data.DataTable Select1(MySql.Data.MySqlClient.MySqlCommand cmd, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                cmd.Connection = conDb;
                using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(cmd))
                {
                    da.Fill(dt);
                    return dt;
                }
            }
        }


        public static System.Data.DataTable Select(string query, MySql.Data.MySqlClient.MySqlConnection con)
        {
            CheckConnection(con);
            System.Data.DataTable dt = new System.Data.DataTable();
            using (MySql.Data.MySqlClient.MySqlDataAdapter da = new MySql.Data.MySqlClient.MySqlDataAdapter(query, con))
            {
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Neither opens nor checks the connection, so the command's connection must already be
        /// open, as the string overload below ensures before calling.
        /// </summary>
        public static Models.DTable SelectDTable(MySql.Data.MySqlClient.MySqlCommand cmd)
        {
            cmd.CommandTimeout = 999999999;

            Models.DTable dt = new Models.DTable();
            MySql.Data.MySqlClient.MySqlDataReader dr = cmd.ExecuteReader();

            dt.Fields = dr.GetColumns();
            while (dr.Read())
            {
                List<Object> Row = new List<Object>();
                // Each row gets exactly one value per column, in the same order as Fields, so
                // Data[i][j] lines up with Fields[j].
                for (int j = 0; j < dt.Fields.Count; j++)
                {
                    Row.Add(dr[j].DBNullToNull());
                }
                dt.Data.Add(Row);
            }
            dr.Close();

            return dt;
        }

        public static Models.DTable SelectDTable(string query, string conString)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            using (MySql.Data.MySqlClient.MySqlCommand cmdDb = new MySql.Data.MySqlClient.MySqlCommand(query, conDb))
            {
                // The connection is opened before delegating because the command overload reads
                // straight from cmdDb. Both objects are disposed once the DTable is filled.
                CheckConnection(conDb);
                return SelectDTable(cmdDb);
            }
        }

        public static Object ExecScalar(string Query, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                using (MySql.Data.MySqlClient.MySqlCommand cmdDb = new MySql.Data.MySqlClient.MySqlCommand(Query, conDb))
                {
                    // ExecuteScalar yields the first column of the first row, and null when the
                    // query returns no row.
                    return cmdDb.ExecuteScalar();
                }
            }
        }


        public static Object ExecScalar(MySql.Data.MySqlClient.MySqlCommand cmd, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                cmd.Connection = conDb;
                return cmd.ExecuteScalar();
            }
        }


        /// <summary>
        /// Only a null result (no row) becomes default(T), for example 0 for int. Any other value
        /// goes through Convert.ChangeType, so a count that comes back as the 64-bit value 42 is
        /// returned as the int 42.
        /// </summary>
        public static T ExecScalar<T>(string query, string conString = null) where T : IConvertible
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;
            Object val = ExecScalar(query, conString);

            if (val == null) return default(T);
            return (T)Convert.ChangeType(val, typeof(T));
        }

        public static T ExecScalar<T>(MySql.Data.MySqlClient.MySqlCommand cmd, string conString = null) where T : IConvertible
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;
            Object val = ExecScalar(cmd, conString);

            if (val == null) return default(T);
            return (T)Convert.ChangeType(val, typeof(T));
        }


        public static int ExecNonQuery(string Query, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;
            
            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                using (MySql.Data.MySqlClient.MySqlCommand cmdDb = new MySql.Data.MySqlClient.MySqlCommand(Query, conDb))
                {
                    return cmdDb.ExecuteNonQuery();
                }
            }
        }


        public static int ExecNonQuery(MySql.Data.MySqlClient.MySqlCommand cmd, string conString = null)
        {
            if (String.IsNullOrEmpty(conString)) conString = ConString;

            using (MySql.Data.MySqlClient.MySqlConnection conDb = new MySql.Data.MySqlClient.MySqlConnection(conString))
            {
                CheckConnection(conDb);
                cmd.Connection = conDb;
                return cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// now() is evaluated by the database server, so the result follows that server's clock and
        /// time zone, not the web host's.
        /// </summary>
        public static DateTime GetDBServerDate(string conString = null)
        {
            return Convert.ToDateTime(ExecScalar("select now()", conString));
        }
    }

    public class Util
    {
        /// <summary>
        /// The 32-byte SHA-256 digest of the UTF-8 bytes is Base64-encoded, so every result is 44
        /// characters long and ends with one "=" padding character.
        /// </summary>
        public static string GetHash(string input)
        {
            HashAlgorithm hashAlgorithm = new SHA256CryptoServiceProvider();

            byte[] byteValue = System.Text.Encoding.UTF8.GetBytes(input);

            byte[] byteHash = hashAlgorithm.ComputeHash(byteValue);

            return Convert.ToBase64String(byteHash);
        }


        /// <param name="includeFilters">include only these fields</param>
        public static Dictionary<string, string> GetFilters(string filters, params string[] includeFilters)
        {
            // An empty string passes this check, but it splits into a single blank entry that gets
            // skipped, so it also yields an empty dictionary.
            if(filters == null) return new Dictionary<string, string>();

            // Decoding happens before splitting, so an encoded ";" or ":" inside a value (%3B,
            // %3A) turns into a separator.
            filters = HttpUtility.UrlDecode(filters);
            var result = new Dictionary<string, string>();


            var entries = filters.Split(';').Select(x => x.Trim());
            foreach (var entry in entries)
            {
                var parts = entry.Split(':').Select(x => x.Trim()).ToArray();
                // Entries with a blank key or value, or without a colon, are skipped. The checks
                // come first, so a blank entry or a lone name never reaches the value index.
                if (parts[0] != "" && parts.Length > 1 && parts[1] != "")
                {
                    // With no names given, every entry is kept. Otherwise the key must match one
                    // of the names exactly, including case.
                    if (includeFilters == null || includeFilters.Length == 0 || includeFilters.Contains(parts[0]))
                    {
                        // Only one extra colon is put back. "time:10:30" yields "10:30", but
                        // "time:10:30:15" also yields "10:30" and drops the rest.
                        if (parts.Count() > 2) parts[1] += ":" + parts[2];
                        // Add throws if the same key appears twice in the string, for example
                        // "a:1;a:2".
                        result.Add(parts[0], parts[1]);
                    }
                }
            }
            return result;
        }

    }
}
