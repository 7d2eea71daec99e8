/*
 * Edits the site settings row. On first load, the first row of the first table from BLL.GetConfig
 * fills seven text boxes. Saving writes the same seven fields back with a parameterized UPDATE,
 * then removes the "config" cache entry.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using Dotnet.Utilities;
namespace blog.admin
{
    public partial class setting : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            if (!this.Page.IsPostBack)
            {
                var ds = BLL.GetConfig();
                // Rows[0] requires at least one config row; an empty table throws here.
                var row = ds.Tables[0].Rows[0];
                txt_blogname.Text = row["blogname"].ToString();
                txt_keyword.Text = row["keyword"].ToString();
                txt_intro.Text = row["description"].ToString();
                txt_avtor.Text = row["avtor"].ToString();
                txt_beian.Text = row["beian"].ToString();
                txt_ad2.Text = row["ad2"].ToString();
                txt_cnzz.Text = row["cnzz"].ToString();
            }
        }
        protected void btn_save_Click(object sender, EventArgs e)
        {
            // The eight parameters match the eight @ names in the UPDATE below.
            SqlParameter[] spms = new SqlParameter[8];
            spms[0] = new SqlParameter("@blogname", txt_blogname.Text);
            spms[1] = new SqlParameter("@keyword", txt_keyword.Text);
            // Line breaks are stored as <br>, but loading does not convert them back. "a\r\nb" is
            // saved as "a<br>b" and reappears that way in the box, and a second save keeps it.
            spms[2] = new SqlParameter("@description", txt_intro.Text.Replace("\r\n", "<br>"));
            spms[3] = new SqlParameter("@avtor", txt_avtor.Text);
            spms[4] = new SqlParameter("@beian", txt_beian.Text);
            spms[5] = new SqlParameter("@ad2", txt_ad2.Text);
            spms[6] = new SqlParameter("@cnzz", txt_cnzz.Text);
            spms[7] = new SqlParameter("@guid", "00000000-0000-0000-0000-000000000000");
            string sql = " update config set blogname=@blogname,keyword=@keyword,description=@description,avtor=@avtor,beian=@beian,ad2=@ad2, cnzz=@cnzz where guid=@guid ";
            DBHelper.Instance.ExeNonquery(sql, spms);


            // Removes the entry cached under "config", so readers of that key do not keep the old
            // values.
            Cache.Remove("config");

            Helper.Result(this, "保存成功", "setting.aspx");
        }
    }
}
