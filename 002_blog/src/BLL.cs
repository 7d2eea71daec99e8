/*
 * Reads shared by the public pages: the blog configuration (cached under "config" until the
 * settings page removes it) and an article's tag string as HTML.
 */
using System.Data;
using System.Text;
using System.Web;

public class BLL
{
    public static DataSet GetConfig()
    {
        DataSet ds = HttpRuntime.Cache["config"] as DataSet;
        if (ds == null)
        {
            ds = DBHelper.Instance.ExeDataSet("select * from config");
            HttpRuntime.Cache.Insert("config", ds);
        }
        return ds;
    }

    //标签，分隔符与 TagHelper.AddTag 相同
    public static string GetTag(string tags)
    {
        StringBuilder sb = new StringBuilder();
        foreach (string tag in (tags ?? "").Replace("，", ",").Replace("；", ",").Replace(";", ",").Split(','))
        {
            if (tag.Trim() != "")
            {
                sb.Append("<span class=\"tag\">").Append(HttpUtility.HtmlEncode(tag.Trim())).Append("</span> ");
            }
        }
        return sb.ToString();
    }
}
