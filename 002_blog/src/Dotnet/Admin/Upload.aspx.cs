/*
 * First step of an authenticated picture upload. The chosen image goes through
 * AppHelper.SavePicture with width 1000 and height 900. The returned path is stored in
 * Session["orginFile"], and the browser is sent to upload2.aspx, which reads that key.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Dotnet.Admin
{
    public partial class Upload : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Request.IsAuthenticated) Response.Redirect("../login.aspx");
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            if (f.HasFile)
            {
                string savepath=AppHelper.SavePicture(f, 1000, 900);
                // SavePicture returns an empty string for a non-image extension, which is reported
                // here as a forbidden type.
                if (savepath == "")
                {
                    Helper.Result(this, "禁止上传" + System.IO.Path.GetExtension(f.FileName) + "类型的文件");
                    return;
                }
                Session["orginFile"] = savepath;
                Response.Redirect("upload2.aspx");
            }

        }
    }
}
