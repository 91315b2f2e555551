using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace TestCustomInstallerAction
{
    // One class, so that its tests never run side by side: DataAccess.connectionString is static.
    public class DatabaseTests
    {
        /// <summary>
        /// Port 0 and a fresh temporary file give every call its own server and empty database, so
        /// no test sees another's rows. The listener is never stopped and keeps serving on
        /// background threads.
        /// </summary>
        static Session StartDatabase(Dictionary<string, string> properties)
        {
            var listener = SqlServer.Start(0, Path.GetTempFileName());
            properties["SERVER_PROP"] = "tcp:127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;
            properties["WINDOWS_INTEGRATED_SECURITY"] = "False";
            var session = new Session(properties);
            Query(session, File.ReadAllText("schema.sql"));
            return session;
        }

        /// <summary>
        /// Reads only the first result set, each row as an object array in column order. A
        /// statement that returns no rows, such as the DELETE below, gives an empty list.
        /// </summary>
        static List<object[]> Query(Session session, string sql)
        {
            var rows = new List<object[]>();
            using (var connection = new SqlConnection("Data Source=" + session["SERVER_PROP"] + ";Encrypt=False"))
            {
                connection.Open();
                var reader = new SqlCommand(sql, connection).ExecuteReader();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        [Fact]
        public void CheckIfAdminUserExistsFollowsTheAdministratorLogin()
        {
            var session = StartDatabase(new Dictionary<string, string>());

            CustomActions.checkIfAdminUserExists(session);
            Assert.Equal("true", session["IS_ADMIN_USER_CREATED"]);

            Query(session, "DELETE FROM obtb_users");
            CustomActions.checkIfAdminUserExists(session);
            Assert.Equal("false", session["IS_ADMIN_USER_CREATED"]);
        }

        [Fact]
        public void CheckIfAdminUserExistsIsFalseWhenNoServerListens()
        {
            // Binding to port 0 and stopping straight away yields a port on which nothing listens,
            // so the action's connection is refused.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var session = new Session(new Dictionary<string, string> { ["SERVER_PROP"] = "tcp:127.0.0.1," + ((IPEndPoint)probe.LocalEndpoint).Port });
            probe.Stop();

            // The action must absorb the failed connection, still returning Success and setting
            // the property to false.
            Assert.Equal(ActionResult.Success, CustomActions.checkIfAdminUserExists(session));
            Assert.Equal("false", session["IS_ADMIN_USER_CREATED"]);
        }

        [Fact]
        public void CreateAdminUserAndRegKeyCreatesTheSecretOnceAndSetsTheKeyOnceAndThePasswordEachTime()
        {
            var session = StartDatabase(new Dictionary<string, string> { ["DEFAULT_ADMIN_PASSWORD"] = "Pässword 1", ["REGISTRATION_KEY"] = "KEY-1" });

            Assert.Equal(ActionResult.Success, CustomActions.createAdminUserAndRegKey(session));
            var security = Query(session, "SELECT SharedSecret, Salt FROM obtb_security");
            // The test decrypts SharedSecret with the Salt column of the same row as the key.
            var secret = CryptoService.Decrypt((string)security[0][0], (string)security[0][1]);

            session["DEFAULT_ADMIN_PASSWORD"] = "Password 2";
            session["REGISTRATION_KEY"] = "KEY-2";
            Assert.Equal(ActionResult.Success, CustomActions.createAdminUserAndRegKey(session));

            security = Query(session, "SELECT SharedSecret, Salt FROM obtb_security");
            Assert.Single(security);
            // After the second run with "KEY-2" and "Password 2", the secret and "KEY-1" must stay
            // as the first run left them, while the admin row must decrypt to "Password 2".
            Assert.Equal(secret, CryptoService.Decrypt((string)security[0][0], (string)security[0][1]));
            Assert.Equal("KEY-1", Query(session, "SELECT RegKey FROM obtb_globalconfiguration")[0][0]);
            var admin = Assert.Single(Query(session, "SELECT Password, Salt FROM obtb_users WHERE Login = 'Administrator'"));
            Assert.Equal("Password 2", CryptoService.Decrypt((string)admin[0], (string)admin[1]));
        }
    }
}
