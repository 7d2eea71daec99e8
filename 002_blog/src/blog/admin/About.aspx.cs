/*
 * Edits ~/app_data/about.txt, the text of the public about page: it is loaded into txt_question on
 * the first request and written back on save.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Dotnet.Utilities;
using System.Data.SqlClient;
using System.IO;

namespace blog.admin
{
    public partial class About : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!this.Page.IsPostBack)
            {
                try
                {
                    // A missing or unreadable file leaves the box empty without any message.
                    txt_question.Text = File.ReadAllText(Server.MapPath("~/app_data/about.txt"));
                }
                catch
                {

                }
            }
        }
        protected void btn_save_Click(object sender, EventArgs e)
        {
            try
            {
                File.WriteAllText(Server.MapPath("~/app_data/about.txt"), txt_question.Text);
            }
            catch
            {
                // Only a failed write shows a message; a successful save gives no feedback.
                Helper.Result(this, "保存失败");
            }

        }
    }
}
