/*
 * Logs a user in with a forms authentication cookie. The click handler looks up a users row by
 * username and by the password passed through Helper.Encrypt, then takes its uid and displayname.
 * On a match it sets the auth cookie and a username cookie holding the display name, then
 * redirects; otherwise it shows a message.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Web.Security;

namespace blog
{
    public class login : System.Web.UI.Page
    {
        protected TextBox txt_username;
        protected RequiredFieldValidator rf1;
        protected TextBox txt_pwd;
        protected RequiredFieldValidator rf2;
        protected Button btn_login;

        protected void Page_Load(object sender, EventArgs e)
        {


        }

        protected void btn_login_Click(object sender, EventArgs e)
        {
            string username = txt_username.Text;
            string pwd = txt_pwd.Text;
            SqlParameter[] ps = { new SqlParameter("@username", username), new SqlParameter("@password", Helper.Encrypt(pwd)) };


            string sql = "select * from users where username=@username and password=@password";
            int uid = 0;
            string displayname = "";
            SqlDataReader dr = DBHelper.Instance.ExeDataReader(sql,ps);
            // Read is called before HasRows. With no match, HasRows is false and uid stays 0,
            // which selects the failure branch below.
            dr.Read();
            if (dr.HasRows)
            {
                displayname = dr["displayname"].ToString();
                uid = int.Parse(dr["uid"].ToString());
            }
            dr.Close();
            if (uid > 0)
            {
                //写入表单验证集
                FormsAuthentication.SetAuthCookie(uid.ToString(), true);
                //设置昵称属性
                System.Web.HttpContext.Current.Response.Cookies["username"].Expires = DateTime.Now.AddDays(360);
                System.Web.HttpContext.Current.Response.Cookies["username"].Value = displayname;

                // GetRedirectUrl gives the ReturnUrl the login page was reached with, or else the
                // configured default URL.
                Response.Redirect(FormsAuthentication.GetRedirectUrl(uid.ToString(), true));

            }
            else
            {
                Helper.Result(this, "密码不正确");
            }
        }
    }
}
