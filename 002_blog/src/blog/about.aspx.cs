/*
 * Shows ~/app_data/about.txt, which the admin About page writes, in lbl_about as-is, so any HTML
 * in it renders.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Dotnet.Utilities;
using System.IO;

namespace blog
{
    public partial class about : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

            lbl_about.Text = File.ReadAllText(Server.MapPath("~/app_data/about.txt"));

        }
    }
}
