/*
 * Hosts the service's real routes in memory, set up by its own WebApiConfig.Register, over a
 * SQLite file in a temporary folder that belongs to one Api instance. The constructor fills that
 * file from schema.sql and adds salesperson 7. Tests then post JSON through Send or Call, and they
 * read or alter the database through Sql and Count, each of which opens its own short-lived
 * connection. The AppDomain-wide DataDirectory is pointed at the current instance's folder, so
 * test parallelisation is disabled for the whole assembly. Dispose clears the connection pools
 * before deleting the folder.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaRa.Tests
{
    /// <summary>
    /// The service's routes in memory, joined by its own WebApiConfig.Register, over a fresh database
    /// made from the shipped schema, with salesperson 7 (password s3nha) signed up.
    /// </summary>
    public class Api : IDisposable
    {
        /// <summary>
        /// The palavraChave value that OrderTests sends to the web-order routes.
        /// </summary>
        public const string Key4aw = "PALAVRA_CHAVE_PLACEHOLDER";
        /// <summary>
        /// A new GUID per instance gives each test its own folder, and so its own database file.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ralvara-" + Guid.NewGuid().ToString("N"));
        readonly HttpServer server;
        public readonly HttpClient Client;

        public Api()
        {
            Directory.CreateDirectory(dir);
            // This setting is shared by the whole AppDomain, and the last Api built wins; this is
            // why the assembly turns off parallel tests.
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            // The schema is run as one multi-statement command before the service is built, so the
            // first request already sees every table.
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            Sql("INSERT INTO parceiro (id, razaosocial, fantasia, senhaApp, idnCliente, idnVendedor) VALUES (7, 'VENDEDOR', 'V', 's3nha', 0, 1)");
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
            server = new HttpServer(config);
            Client = new HttpClient(server) { BaseAddress = new Uri("http://localhost/") };
        }

        /// <summary>
        /// ExecuteScalar runs every statement in the text but returns only the first column of the
        /// first row, or null when no statement returns rows.
        /// </summary>
        public object Sql(string sql)
        {
            // SQLite creates ralvara.db on the first open. Opening a fresh connection per call
            // means no connection stays open between calls.
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Path.Combine(dir, "ralvara.db")))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        public long Count(string sql)
        {
            // SQLite returns integer results as long, so COUNT or MAX values convert without loss.
            return Convert.ToInt64(Sql(sql));
        }

        public HttpResponseMessage Send(string route, object body)
        {
            // A null body turns the call into a GET, which the Configurations routes rely on.
            if (body == null)
                return Client.GetAsync(route).Result;
            StringContent content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return Client.PostAsync(route, content).Result;
        }

        /// <summary>Sends the request, checks it answered 200 and gives the JSON reply.</summary>
        public JToken Call(string route, object body = null)
        {
            HttpResponseMessage response = Send(route, body);
            // A reply with no content is read as an empty string, and Call then returns null
            // rather than parsing it.
            string text = response.Content == null ? "" : response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, route + " answered " + (int)response.StatusCode + ": " + text);
            return text == "" ? null : JToken.Parse(text);
        }

        /// <summary>The values of a field (id by default) in a reply's list, in order.</summary>
        public static int[] Ids(JToken list, string field = "id")
        {
            // The values are sorted, so the assertions do not depend on the order in which the
            // service lists rows.
            return list.Select(t => (int)t[field]).OrderBy(i => i).ToArray();
        }

        /// <summary>The body of a salesperson's sync request.</summary>
        public static object Sync(DateTime? since = null, string password = "s3nha")
        {
            // With no date, DateTime.MinValue is sent, which the routes treat as a first full
            // sync.
            return new { usuario = "7", password, dataUltimaSincronizacao = since ?? DateTime.MinValue };
        }

        public void Dispose()
        {
            Client.Dispose();
            server.Dispose();
            // Pooled connections would keep the database file open, so Directory.Delete could fail
            // on it. Any IOException left over is ignored so that cleanup never fails a test.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
