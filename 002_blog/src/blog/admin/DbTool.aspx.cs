/*
 * Backs up the database named in the connectionString setting to a timestamped .bak file in the
 * dbback folder one level above this page, creating the folder if needed.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;


namespace blog.admin
{
    public partial class DbTool : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                Helper.SetAdminTitle(this.Master, "数据库备份");
            }
        }


        protected void btn_back_ext_Click(object sender, EventArgs e)
        {

            if (!System.IO.Directory.Exists(Server.MapPath("../dbback")))
            {
                System.IO.Directory.CreateDirectory(Server.MapPath("../dbback"));
            }
            // The timestamp goes down to the second, so two backups in the same second get the
            // same name.
            string newdb = "../dbback/" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak";

            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(System.Web.Configuration.WebConfigurationManager.ConnectionStrings["connectionString"].ConnectionString);
            // Database reads the Initial Catalog from the connection string without opening the
            // connection.
            string dbname = conn.Database;
            // BACKUP writes the file on the SQL Server machine, so the mapped path must be valid
            // and writable there.
            string bak_sql = " use "+dbname+"; backup database "+dbname+" to disk='" + Server.MapPath(newdb) + "'";
            DBHelper.Instance.ExeNonquery(bak_sql);

            Helper.Result(this, "操作成功,请保存数据库,请到服务器dbback文件夹下查看bak文件");
        }

    }
}
