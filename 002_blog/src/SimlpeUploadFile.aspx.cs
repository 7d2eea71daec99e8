/*
 * Upload dialog that inserts a link or image into the parent window's tinyMCE editor. With t=img
 * in the query string, a compress checkbox is shown and preset from the ys cookie; otherwise it is
 * hidden and unchecked. On upload the extension is checked against allow_ext.xml. A checked box
 * then sends the file through AppHelper.SavePicture with 1000 and 1500, an unchecked one through
 * AppHelper.SaveFile, and the returned path goes into the script that updates the editor and
 * closes the layer dialogs.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

public partial class SimlpeUploadFile : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {

        if (!this.Page.IsPostBack)
        {
            if (Request.QueryString["t"] == "img")
            {
                cb_ys.Visible = true;
                // Only a ys cookie with the value "1" checks the box; a missing cookie or any
                // other value leaves it clear.
                if (Request.Cookies["ys"] == null)
                {
                    cb_ys.Checked = false;
                }
                else if (Request.Cookies["ys"].Value == "1")
                {
                    cb_ys.Checked = true;
                }
                else
                    cb_ys.Checked = false;
            }
            else
            {
                cb_ys.Checked = false;
                cb_ys.Visible = false;
            }
        }
    }
    protected void Button1_Click(object sender, EventArgs e)
    {
        if (!f.HasFile)
        {
            Helper.Result(this, "请选择文件");
            return;
        }
        if (cb_ys.Checked)
        {
            // Either branch rewrites the cookie with a 360-day expiry, so the last choice is
            // remembered next time.
            System.Web.HttpContext.Current.Response.Cookies["ys"].Expires=DateTime.Now.AddDays(360);
            System.Web.HttpContext.Current.Response.Cookies["ys"].Value = "1";
        }else
        {
            System.Web.HttpContext.Current.Response.Cookies["ys"].Expires = DateTime.Now.AddDays(360);
            System.Web.HttpContext.Current.Response.Cookies["ys"].Value = "0";
        }
       
        // The client's file name is used only as link text, HTML-encoded.
        string name = Path.GetFileName(f.PostedFile.FileName); //获取上传文件名称
        
        string ext = System.IO.Path.GetExtension(f.FileName).ToLower();
        string ext_allow = Helper.ReadConfigValue(Helper.ReadConfigXml("~/app_data/allow_ext.xml"), "allow_ext").ToString();
        // A picture that passes this test can still get an empty path from SavePicture when its
        // extension is outside the fixed image list.
        if (!IsAllowedExtension(ext, ext_allow))
        {
            Helper.Result(this, "禁止上传" + ext + "类型的文件");
        }
        else
        {
            string savepath = "";
            if (cb_ys.Checked)
            {
                savepath = AppHelper.SavePicture(f, 1000, 1500);

            }
            else
            {
                savepath = AppHelper.SaveFile(f);
            }
            // Strips every ".." from the returned path before it goes into the HTML.
            savepath = savepath.Replace("..", "");
            string html = "";
            if (Request.QueryString["t"] == "img")
            {
                html = " <a target=_blank href=\"" + savepath + "\"> <img src=" + savepath + " style=\"max-width:700px;\" /></a>";
            }
            else
            {
                html =" <a href=\""+savepath+"\">"+HttpUtility.HtmlEncode(name)+"</a>";
            }
            string js = "parent.tinyMCE.execCommand('mceReplaceContent',false,'" + html + "'   )  ; parent.layer.closeAll();";
            this.Page.RegisterStartupScript("uploads", "<script>" + js + "</script>");
        }
    }

    /// <summary>
    /// Copy of AppHelper.IsAllowedExtension, which is private there: ext must appear in allowList
    /// and not be followed by a letter or digit.
    /// </summary>
    private static bool IsAllowedExtension(string ext, string allowList)
    {
        if (string.IsNullOrEmpty(ext) || allowList == null) return false;
        int i = allowList.IndexOf(ext, StringComparison.Ordinal);
        while (i >= 0)
        {
            int end = i + ext.Length;
            if (end == allowList.Length || !char.IsLetterOrDigit(allowList[end])) return true;
            i = allowList.IndexOf(ext, i + 1, StringComparison.Ordinal);
        }
        return false;
    }
}
