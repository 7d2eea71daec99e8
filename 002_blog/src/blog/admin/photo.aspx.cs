/*
 * Sets the admin title for the photo album page, on the first request only and not on postbacks.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace blog.admin
{
    public partial class photo :Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if(!this.Page.IsPostBack)
            {
                Helper.SetAdminTitle(this.Master, "个人相册");
            }
        }
    }
}
