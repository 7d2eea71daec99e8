/*
 * Replaces an article's tags: the tag string is split into names, the article's rows in tags are
 * deleted, then each non-empty name is inserted with the article id, all on one connection and one
 * reused command. DeleteTag clears the tag_foto rows for an id through DBHelper.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Web.Configuration;


public class TagHelper
{
    //添加标签
    public static void AddTag(string tags, int itemID)
    {
        // An empty string returns before the delete, so the article keeps its old tags.
        if (tags == "")
        {
            return;
        }

        string[] tagList = tags.Replace("，", ",").Replace("；", ",").Replace(";", ",").Split(new char[] { ',' });


        SqlConnection conn = new SqlConnection(WebConfigurationManager.ConnectionStrings["connectionString"].ConnectionString);

        SqlCommand blogCmd = new SqlCommand();
        blogCmd.Connection = conn;
        conn.Open();
        //删除标签
        blogCmd.CommandText = " delete from tags where aid=" + itemID.ToString();
        blogCmd.ExecuteNonQuery();
        //插入标签
        foreach (string tag in tagList)
        {
            if (tag != "")
            {

                blogCmd.CommandText = @" 	insert into tags(tagname,aid) values (@tagname," + itemID.ToString() + "); ";
                // Cleared on each pass because the same command is reused for every tag.
                blogCmd.Parameters.Clear();
                blogCmd.Parameters.AddWithValue("@tagname", tag);
                try
                {
                    blogCmd.ExecuteNonQuery();
                }
                catch
                {
                    //标签已经插入过了
                }

            }
        }
        conn.Close();

    }

    public static void DeleteTag(int itemID)
    {
        DBHelper.Instance.ExeNonquery("delete from tag_foto where fotoid=" + itemID.ToString());
    }

}
