/*
 * Changes the admin login. The first user name in users is shown on first load. Saving stores the
 * new name as both username and displayname, with the password passed through Helper.Encrypt.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;

namespace blog.admin
{
    public partial class changepw : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                txt_username.Text = DBHelper.Instance.ExeScalar(" select top 1 username from users").ToString();
            }
        }
        protected void btn_login_Click(object sender, EventArgs e)
        {
            string name = txt_username.Text;
            string pwd = txt_pwd.Text;

            SqlParameter[] spms = { new SqlParameter("@username",name) ,new SqlParameter("@password",Helper.Encrypt(pwd))};
            // There is no WHERE clause, so every row in users receives these values.
            string sql = " update users set username=@username, displayname=@username,  password=@password ";
            DBHelper.Instance.ExeNonquery(sql, spms);
            Helper.Result(this, "修改成功");
        }
    }
}
