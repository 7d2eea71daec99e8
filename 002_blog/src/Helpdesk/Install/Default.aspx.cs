/*
 * One-time installer page. From the server, database, user and password boxes it builds two
 * connection strings: one for the chosen database and one for master. It refuses to run while
 * lock.txt exists, proves it can write a file, checks that master is reachable, creates the
 * database and runs ~/app_data/blog.sql in batches split on GO lines. Only after the script
 * succeeds does it write the connection string and apppath into web.config, write lock.txt and
 * redirect to the site root, so a failed run can be retried. The static helpers report failure by
 * returning false or by swallowing the exception.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Helpdesk.Install
{
    public partial class _Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
           
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            // Normalized the same way as AppHelper.GetAppPath; this value is written to the
            // apppath setting in web.config.
            var apppath = Request.ApplicationPath;
            if (!apppath.EndsWith("/"))
            {
                apppath += "/";
            }
            string DatabaseScriptName = "blog.sql";
            // conn is taken before InitialCatalog is switched to master, so it keeps the target
            // database. conn2 lets the installer connect before that database exists.
            var csb = new System.Data.SqlClient.SqlConnectionStringBuilder { DataSource = svr.Text, InitialCatalog = db.Text, UserID = uid.Text, Password = pwd.Text };
            string conn = csb.ConnectionString;
            csb.InitialCatalog = "master";
            string conn2 = csb.ConnectionString;
            // The database-name box is not among the required fields.
            if (svr.Text == "" || uid.Text == "" || pwd.Text == "")
            {
                Helper.Result(this, "参数无法为空");
                return;
            }
            // lock.txt is written only after a full install, so its presence blocks a second run
            // until it is removed.
            if (File.Exists(Server.MapPath("lock.txt"))) { Helper.Result(this, "请先删除install下的lock.txt文件"); return; }


            try
            {
                // Probes write access to the install folder; the test file is left in place.
                File.WriteAllText(Server.MapPath("test_right.txt"),"test");
            }
            catch
            {
                Helper.Result(this, "系统无权写入文件夹权限，请给予文件夹读写权限。");
                return;
            }


            if (!CheckDb(conn2))
            {
                Helper.Result(this, "系统无法连接数据库");
                return;
            }
            // The return value is ignored. If CREATE DATABASE fails, for instance because the
            // database already exists, the script still runs against whatever database conn names.
            CreateDatabase(conn2, db.Text);
            System.Data.SqlClient.SqlConnection sqlConnection = null;
            try
            {
                using (StreamReader sr = new StreamReader(Server.MapPath("~/app_data/" + DatabaseScriptName)))
                {

                    Response.Write("Connecting to SQL Server database...<BR>");
                    sqlConnection = new System.Data.SqlClient.SqlConnection(conn);
                    sqlConnection.Open();

                    string t;
                    // Each pass builds one batch from the lines up to a line that reads GO after
                    // trimming and upper-casing, and the GO line itself is dropped. "CREATE TABLE
                    // a (...)", "go", "INSERT ..." yields two batches.
                    while (!sr.EndOfStream)
                    {

                        System.Text.StringBuilder cmd = new System.Text.StringBuilder();
                        var sqlc = sqlConnection.CreateCommand();

                        while (!(null == (t = sr.ReadLine()) || t.ToUpper().Trim().Equals("GO")))
                        {
                            cmd.AppendLine(t);

                            if (sr.EndOfStream)
                                break;
                        }
                        // Two GO lines in a row produce an empty batch; SqlCommand rejects empty
                        // command text, which sends control to the catch below.
                        sqlc.CommandText = cmd.ToString();
                        // Allows 3000 seconds per batch.
                        sqlc.CommandTimeout = 3000;
                        sqlc.ExecuteNonQuery();
                    }
                }
                Response.Write("T-SQL file executed successfully");
            }
            catch (Exception ex)
            {
                // Any failure stops here before web.config and lock.txt are touched; batches that
                // already ran stay applied.
                Response.Write(string.Format("An error occured: {0}", ex.ToString()));
                return;
            }
            finally
            {
                // The finally block runs even after the return in catch, so the connection is
                // closed on both paths.
                if (sqlConnection != null)
                {
                    try
                    {
                        sqlConnection.Close();
                        sqlConnection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Response.Write(string.Format("Could not close the connection.  Error was {0}", ex.ToString()));
                    }
                }
            }




            // False means neither setting was found, or the file could not be loaded or saved.
            if (!WriteWebConfig(Server.MapPath("~/web.config"), conn, apppath))
            {
                Helper.Result(this, "系统无法写入web.config");
                return;
            }
            File.WriteAllText(Server.MapPath("lock.txt"),"1");
            Response.Redirect("../");
        }

        /// <summary>
        /// Edits the first add element under connectionStrings whose name is connectionString in
        /// any case, and the first add under appSettings whose key is apppath, then saves the file.
        /// It returns true when at least one of the two was updated, so a file lacking one entry
        /// still reports success. A missing section or attribute throws inside the try and gives
        /// false.
        /// </summary>
        public static bool WriteWebConfig(string fileName, string conn, string appname)
        {
            try
            {
                bool flag = false;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(fileName);
                foreach (XmlNode xn in xmlDoc["configuration"]["connectionStrings"].ChildNodes)
                {
                    if (xn.Name == "add")
                    {
                        if (xn.Attributes["name"].Value.ToLower() == "connectionstring")
                        {
                            xn.Attributes["connectionString"].Value = conn;
                            flag = true;
                            break;
                        }
                    }
                }
                foreach (XmlNode xn in xmlDoc["configuration"]["appSettings"].ChildNodes)
                {
                    if (xn.Name == "add")
                    {
                        if (xn.Attributes["key"].Value.ToLower() == "apppath")
                        {
                            xn.Attributes["value"].Value = appname;
                            flag = true;
                            break;
                        }
                    }
                }

                xmlDoc.Save(fileName);
                return flag;

            }
            catch (Exception)
            {

            }
            return false;
        }


        /// <summary>
        /// Opens and closes one connection; any exception, such as a wrong server or login, gives
        /// false.
        /// </summary>
        public static bool CheckDb(string conn)
        {
            try
            {
                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(conn);
                connection.Open();
                connection.Close();
                return true;
            }
            catch (Exception) { }
            return false;
        }
        /// <summary>
        /// Escapes the name two ways: quotes are doubled for the string literal and ] is doubled
        /// for the bracketed identifier, so o'x] becomes 'o''x]' and [o'x]]]. Any error is
        /// swallowed.
        /// </summary>
        public static void DeleteDatabase(string conn, string dbname)
        {
            string sql = String.Format("EXEC msdb.dbo.sp_delete_database_backuphistory @database_name = '{0}'; ALTER DATABASE [{1}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{1}]", (dbname ?? "").Replace("'", "''"), (dbname ?? "").Replace("]", "]]"));

            try
            {
                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(conn);
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql);
                command.Connection = connection;
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Doubling ] keeps the name inside the brackets, so a]b becomes [a]]b]. Returns true only
        /// when the statement ran without an exception.
        /// </summary>
        public static bool CreateDatabase(string conn, string dbname)
        {
            string sql = String.Format("CREATE DATABASE [{0}] ", (dbname ?? "").Replace("]", "]]"));
            try
            {
                System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(conn);
                System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(sql);
                command.Connection = connection;
                connection.Open();
                command.ExecuteNonQuery();
                connection.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

}
