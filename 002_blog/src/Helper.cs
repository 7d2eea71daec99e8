/*
 * Small helpers shared by the pages: the pager, the alert-and-redirect answer, the admin title,
 * the password hash stored in users.password, and reading the XML settings under app_data.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml;

public class Helper
{
    //分页，链接为 baseUrl + 当前请求除 currentpage 外的参数 + "currentpage=N"
    public static string Pagination(int total, int pageSize, int current, string baseUrl)
    {
        // Ceiling division: 25 items at 10 per page give (25 + 9) / 10 = 3 pages. A pageSize of 0
        // throws DivideByZeroException.
        int pages = (total + pageSize - 1) / pageSize;
        if (pages <= 1)
        {
            // With one page or none, no pager markup is produced at all.
            return "";
        }
        // baseUrl must already end in '?' or '&', because parameters and currentpage are appended
        // to it directly.
        var query = HttpContext.Current.Request.QueryString;
        foreach (string key in query.AllKeys)
        {
            // Copies every other query parameter into each link, so filters survive paging.
            // currentpage is dropped in any letter case because every link appends its own. A null
            // key comes from a value given without a name and is skipped.
            if (key != null && !key.Equals("currentpage", StringComparison.OrdinalIgnoreCase))
                baseUrl += HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(query[key]) + "&";
        }
        StringBuilder sb = new StringBuilder("<div class=\"pager\">");
        if (current > 1)
        {
            sb.AppendFormat("<a href=\"{0}currentpage={1}\">上一页</a> ", baseUrl, current - 1);
        }
        // Every page gets an entry, so the pager grows with the page count. The current page is
        // plain text; all other pages are links.
        for (int i = 1; i <= pages; i++)
        {
            if (i == current)
                sb.AppendFormat("<span class=\"current\">{0}</span> ", i);
            else
                sb.AppendFormat("<a href=\"{0}currentpage={1}\">{1}</a> ", baseUrl, i);
        }
        if (current < pages)
        {
            sb.AppendFormat("<a href=\"{0}currentpage={1}\">下一页</a>", baseUrl, current + 1);
        }
        return sb.Append("</div>").ToString();
    }

    //提示信息
    public static void Result(Page page, string message)
    {
        Result(page, message, null);
    }

    //提示信息后转向 url
    public static void Result(Page page, string message, string url)
    {
        // JavaScriptStringEncode keeps quotes and line breaks in message and url inside the
        // single-quoted literals.
        string js = "alert('" + HttpUtility.JavaScriptStringEncode(message) + "');";
        if (!string.IsNullOrEmpty(url))
        {
            js += "location.href='" + HttpUtility.JavaScriptStringEncode(url) + "';";
        }
        // The type and key "result" are fixed, so only the first Result call in a request
        // registers its script; later calls with the same pair are ignored.
        page.ClientScript.RegisterStartupScript(page.GetType(), "result", js, true);
    }

    //后台标题
    public static void SetAdminTitle(MasterPage master, string title)
    {
        master.Page.Title = title;
        // If the master page has no lbl_title control, only the browser title is set.
        ITextControl lbl = master.FindControl("lbl_title") as ITextControl;
        if (lbl != null)
        {
            lbl.Text = HttpUtility.HtmlEncode(title);
        }
    }

    //密码加密
    public static string Encrypt(string password)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(password));
            // BitConverter writes the 16 hash bytes as dash-separated uppercase hex pairs.
            // Removing the dashes leaves 32 characters.
            return BitConverter.ToString(hash).Replace("-", "");
        }
    }

    public static XmlDocument ReadConfigXml(string virtualPath)
    {
        XmlDocument doc = new XmlDocument();
        // virtualPath is mapped to a disk path first. Load throws if the file is missing or is not
        // well-formed XML.
        doc.Load(HttpContext.Current.Server.MapPath(virtualPath));
        return doc;
    }

    //读取根节点下名为 key 的节点的值
    public static object ReadConfigValue(XmlDocument doc, string key)
    {
        // Only direct children of the root element are searched, by exact name, and the first
        // match is used. A missing node yields an empty string, never null.
        XmlNode node = doc.DocumentElement[key];
        return node == null ? "" : node.InnerText.Trim();
    }
}
