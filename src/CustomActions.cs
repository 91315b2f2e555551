/*
 * Installer custom actions that read and write Windows Installer session properties.
 * EncodeDBPasswordForWebConfig escapes the database password property so it can sit inside
 * web.config XML. checkIfAdminUserExists connects with properties from the session and sets
 * IS_ADMIN_USER_CREATED from whether an administrator row exists. createAdminUserAndRegKey first
 * points DataAccess at the same database, then adds a security row if there is none, sets the
 * registration key if it is empty, and finally resets the Administrator password with a new salt
 * through CryptoService.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

using System.Security.Cryptography;


using System.Data.SqlClient;


namespace TestCustomInstallerAction
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult EncodeDBPasswordForWebConfig(Session session)
        {
            session.Log($"Begin EncodeDBPasswordForWebConfig");

            if (session["WEBCONFIG_DATABASE_PASSWORD"] != null)
            {
                session.Log($"WEBCONFIG_DATABASE_PASSWORD != null");
                // XML escaping turns <, >, &, " and ' into entities, so "a&b" is stored as
                // "a&amp;b".
                session["WEBCONFIG_DATABASE_PASSWORD"] = SecurityElement.Escape(session["WEBCONFIG_DATABASE_PASSWORD"]);
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult checkIfAdminUserExists(Session session)
        {
            // SQL login form; Integrated Security takes whatever text WINDOWS_INTEGRATED_SECURITY
            // holds.
            string connstr = "Data Source=" + session["SERVER_PROP"] + ";Initial Catalog=" + session["DATABASE_PROP"] + ";User="
                + session["USERNAME_PROP"] + ";" + "Password=" + session["PASSWORD_PROP"] + ";"
                + "Integrated Security=" + session["WINDOWS_INTEGRATED_SECURITY"] + ";Encrypt=False;TrustServerCertificate=True;";

            // The comparison is case-sensitive, so only the exact text "True" selects the
            // Windows-authentication string, which drops the user and password.
            if (session["SQL_TRUSTED_CONNECTION"] == "True")
            {
                connstr = @"Data Source=" + session["SERVER_PROP"] + ";Initial Catalog=" + session["DATABASE_PROP"] + ";Integrated Security=True;Encrypt=False;TrustServerCertificate=True;";
            }

            // Only server and database go to the log, keeping credentials out of it.
            session.Log("connectionstring = Data Source=" + session["SERVER_PROP"] + ";Initial Catalog=" + session["DATABASE_PROP"]);

            try
            {
                // Open the connection
                using (SqlConnection conn = new SqlConnection(connstr))
                {
                    conn.Open();

                    using (SqlCommand cmd = conn.CreateCommand())
                    {
                        // LOWER makes any casing of the login match, and the code only checks
                        // whether a first row exists.
                        cmd.CommandText = "SELECT * from obtb_users WITH (NOLOCK) WHERE LOWER(Login) = 'administrator'";

                        using (SqlDataReader sqlReader = cmd.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                session.Log("Setting IS_ADMIN_USER_CREATED = true");
                                session["IS_ADMIN_USER_CREATED"] = "true";
                                return ActionResult.Success;
                            }
                            else
                            {
                                session.Log("Setting IS_ADMIN_USER_CREATED = false");
                                session["IS_ADMIN_USER_CREATED"] = "false";
                                return ActionResult.Success;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of any kind is treated as "not created" and still returns Success, so
                // the install goes on.
                session.Log("Error checking if admin is created, assuming new Database install. IS_ADMIN_USER_CREATED = false "+ex.Message);
                session["IS_ADMIN_USER_CREATED"] = "false";
                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult createAdminUserAndRegKey(Session session)
        {
            session.Log($"Updating Default Admin user");

            // This static string is what every DataAccess call below connects with, so it must be
            // set before them.
            DataAccess.connectionString = "Data Source=" + session["SERVER_PROP"] + ";Initial Catalog=" + session["DATABASE_PROP"] + ";User="
                + session["USERNAME_PROP"] + ";" + "Password=" + session["PASSWORD_PROP"] + ";"
                + "Integrated Security=" + session["WINDOWS_INTEGRATED_SECURITY"] + ";Encrypt=False;TrustServerCertificate=True;";

            if (session["SQL_TRUSTED_CONNECTION"] == "True")
            {
                DataAccess.connectionString = @"Data Source=" + session["SERVER_PROP"] + ";Initial Catalog=" + session["DATABASE_PROP"] + ";Integrated Security=True;Encrypt=False;TrustServerCertificate=True;";
            }

            bool hasSecurityRecord = false;
            bool hasRegKeyRecord = false;
            

            // Any row at all in obtb_security counts as present.
            using (SqlDataReader reader = DataAccess.ExecuteQueryAndReturnReader("SELECT * FROM obtb_security"))
            {
                if (reader.Read())
                {
                    hasSecurityRecord = true;
                }
            }

            using (SqlDataReader reader = DataAccess.ExecuteQueryAndReturnReader("SELECT RegKey FROM obtb_globalconfiguration"))
            {
                if (reader.Read())
                {
                    // Only the first row is checked, and a NULL column prints as an empty string,
                    // so NULL also counts as no key.
                    if (reader["RegKey"].ToString() != "") { hasRegKeyRecord = true; }
                }
            }

            if (hasSecurityRecord == false)
            {
                session.Log($"Creating default security record");

                string SharedSecretPlaintext = Guid.NewGuid().ToString();
                var saltBytes = Guid.NewGuid().ToByteArray();

                // The encryption key is the Base64 form of 16 random bytes, 24 characters long,
                // and it is stored as Salt. CryptoService.Decrypt(SharedSecret, Salt) therefore
                // recovers the secret.
                var encryptedSharedSecret = CryptoService.Encrypt(SharedSecretPlaintext, Convert.ToBase64String(saltBytes));

                // Insert default Security entry
                string queryString2 = "INSERT INTO obtb_security (SharedSecret, Salt) VALUES (@SharedSecret, @Salt)";

                SqlParameter paramSS = new SqlParameter();
                paramSS.ParameterName = "@SharedSecret";
                paramSS.Value = encryptedSharedSecret;

                SqlParameter paramSalt = new SqlParameter();
                paramSalt.ParameterName = "@Salt";
                paramSalt.Value = Convert.ToBase64String(saltBytes);
                DataAccess.ExecuteNonQuery(queryString2, new List<SqlParameter>() { paramSS, paramSalt });
            }

            if (hasRegKeyRecord == false)
            {
                session.Log($"Updating Registration Key to "+ session["REGISTRATION_KEY"]);
                string queryString3 = "UPDATE obtb_globalconfiguration SET RegKey = @RegKey";
                // The UPDATE has no WHERE clause, so every row gets the key, and a null property
                // is written as DBNull.
                DataAccess.ExecuteNonQuery(queryString3, new List<SqlParameter>() { new SqlParameter("@RegKey", (object)session["REGISTRATION_KEY"] ?? DBNull.Value) });
            }

            // This step runs on every call whatever the flags say, so each run stores a new salt
            // and different password ciphertext.
            var adminSaltBytes = Guid.NewGuid().ToByteArray();
            var AdminPass = CryptoService.Encrypt(session["DEFAULT_ADMIN_PASSWORD"], Convert.ToBase64String(adminSaltBytes));
            var AdminSalt = Convert.ToBase64String(adminSaltBytes);

            session.Log($"Updating Admin User password");

            // User_ID is also replaced by a new GUID on each run.
            string queryString = "UPDATE obtb_users SET User_ID=@UserID, Password=@Password, Salt=@Salt WHERE Login = 'Administrator'";

            // Unlike checkIfAdminUserExists, this action has no catch, so a failing query throws
            // out of it.
            DataAccess.ExecuteNonQuery(queryString, new List<SqlParameter>() {  new SqlParameter("@UserID", Guid.NewGuid().ToString()),
                                                                                new SqlParameter("@Password", AdminPass),
                                                                                new SqlParameter("@Salt", AdminSalt) });

            return ActionResult.Success;
        }
    }
}
