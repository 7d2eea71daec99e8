/*
 * Stores uploaded files under uploads/ in a year-month folder. Each file is renamed to a new GUID
 * plus its lower-cased extension, and the method returns the virtual path, or an empty string when
 * nothing is saved. SaveFile accepts any extension found in the allow_ext value of
 * ~/app_data/allow_ext.xml. SavePicture instead checks a fixed list of image extensions, stores a
 * copy under temp/, and hands that copy and a fresh uploads path to ImgHelper.MakeSmallImg.
 * GetAppPath and GetFileSavePath build the virtual paths, and MakeSureFolderExist maps them to
 * disk and creates the folder before any SaveAs. The save methods come in FileUpload and
 * HttpPostedFile overloads that follow the same steps.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public class AppHelper
{

    public static string GetAppPath()
    {
        // ApplicationPath is "/" at the site root and has no trailing slash otherwise, so "/blog"
        // becomes "/blog/" and callers can append folder names directly.
        var path = HttpContext.Current.Request.ApplicationPath;
        if (!path.EndsWith("/"))
        {
            path += "/";
        }
        return path;
    }
    /// <summary>
    /// Accepts ext only when it appears in the allow-list text and is not followed by a letter or
    /// digit. With ".jpg,.png", ".jp" is found at 0 but is followed by 'g', the search resumes and
    /// finds nothing, so the result is false. ".png" ends at the end of the string, so the result
    /// is true. The match is ordinal and case-sensitive, which is why callers lower-case ext first;
    /// a null or empty ext, or a null list, gives false.
    /// </summary>
    private static bool IsAllowedExtension(string ext, string allowList)
    {
        if (string.IsNullOrEmpty(ext) || allowList == null) return false;
        int i = allowList.IndexOf(ext, StringComparison.Ordinal);
        while (i >= 0)
        {
            int end = i + ext.Length;
            if (end == allowList.Length || !char.IsLetterOrDigit(allowList[end])) return true;
            // Searching again from i + 1 lets a later occurrence succeed after an earlier one was
            // rejected.
            i = allowList.IndexOf(ext, i + 1, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Maps the virtual folder to disk and creates it, with any missing parent folders, when it is
    /// absent.
    /// </summary>
    private static void MakeSureFolderExist(string vdir)
    {
        string dir = System.Web.HttpContext.Current.Server.MapPath(vdir);
        if (!System.IO.Directory.Exists(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }
    }

    /// <summary>
    /// 返回保存文件路径，并确保目录文件夹存在
    /// </summary>
    public static string GetFileSavePath()
    {
        // One folder per month, named with the yyyy-MM pattern of the current time; the trailing
        // slash lets callers append a file name.
        string path = GetAppPath() + "uploads/" + DateTime.Now.ToString("yyyy-MM") + "/";
        MakeSureFolderExist(path);
        return path;
    }

    /// <summary>
    /// 保存文件
    /// </summary>
    public static string SaveFile(System.Web.UI.WebControls.FileUpload f)
    {
        // HasFile is false when no file was chosen or it has no content, and the method then
        // returns an empty string.
        if (f.HasFile)
        {
            string path = GetFileSavePath();
            // The extension keeps its dot and is lower-cased so that ".JPG" can match ".jpg" in
            // the list.
            string ext = System.IO.Path.GetExtension(f.PostedFile.FileName).ToLower();
            // A rejected extension returns an empty string before anything is written to disk.
            string ext_allow = Helper.ReadConfigValue(Helper.ReadConfigXml("~/app_data/allow_ext.xml"), "allow_ext").ToString();
            if (!IsAllowedExtension(ext, ext_allow))
            {
                return "";
            }
            // The client's file name is dropped; only its extension is kept behind a new GUID, so
            // names do not clash.
            string filename = Guid.NewGuid().ToString() + ext;
            path += filename;
            // SaveAs needs a physical path, so the path is mapped here, while the virtual path is
            // returned for use in links.
            f.SaveAs(System.Web.HttpContext.Current.Server.MapPath(path));
            return path;
        }
        return "";
    }

    public static string SaveFile(HttpPostedFile f)
    {
        // HttpPostedFile has no HasFile, so an empty FileName is treated as no selection.
        if (f.FileName != "")
        {
            string path = GetFileSavePath();
            string ext = System.IO.Path.GetExtension(f.FileName).ToLower();
            string ext_allow = Helper.ReadConfigValue(Helper.ReadConfigXml("~/app_data/allow_ext.xml"), "allow_ext").ToString();
            if (!IsAllowedExtension(ext, ext_allow))
            {
                return "";
            }
            string filename = Guid.NewGuid().ToString() + ext;
            path += filename;
            f.SaveAs(System.Web.HttpContext.Current.Server.MapPath(path));
            return path;
        }
        return "";
    }


    /// <summary>
    /// Saves an image into temp/ under the application root rather than the monthly folder. Any
    /// extension outside the fixed image list returns an empty string without saving.
    /// </summary>
    private static string SaveTempPicture(System.Web.UI.WebControls.FileUpload f)
    {
        if (f.HasFile)
        {
            string path = GetAppPath() + "temp/";
            MakeSureFolderExist(path);
            string ext = System.IO.Path.GetExtension(f.PostedFile.FileName).ToLower();
            if (ext == ".jpg" || ext == ".png" || ext == ".jpeg" || ext == ".webp" || ext == ".tif" || ext == ".bmp" || ext == ".gif")
            {
                string filename = Guid.NewGuid().ToString() + ext;
                f.SaveAs(System.Web.HttpContext.Current.Server.MapPath(path + filename));
                return path + filename;
            }
        }
        return "";
    }

    private static string SaveTempPicture(HttpPostedFile f)
    {
        if (f.FileName != "")
        {
            string path = GetAppPath() + "temp/";
            MakeSureFolderExist(path);
            string ext = System.IO.Path.GetExtension(f.FileName).ToLower();
            if (ext == ".jpg" || ext == ".png" || ext == ".jpeg" || ext == ".webp" || ext == ".tif" || ext == ".bmp" || ext == ".gif")
            {
                string filename = Guid.NewGuid().ToString() + ext;
                f.SaveAs(System.Web.HttpContext.Current.Server.MapPath(path + filename));
                return path + filename;
            }
        }
        return "";
    }

    /// <param name="width">图片不超过的宽度</param>
    /// <param name="height">超过高度</param>
    public static string SavePicture(System.Web.UI.WebControls.FileUpload f, double width, double height)
    {
        // Taking the extension of the lower-cased name gives the same result as lower-casing the
        // extension afterwards.
        string extension = System.IO.Path.GetExtension(f.PostedFile.FileName.ToLower());
        // This fixed image list, not allow_ext.xml, decides what SavePicture accepts, and the
        // check runs before anything is written.
        if (!(extension == ".jpg" || extension == ".png" || extension == ".jpeg" || extension == ".webp" || extension == ".tif" || extension == ".bmp" || extension == ".gif"))
            return "";
        // The temp copy is the source passed to MakeSmallImg, and whatever that call returns is
        // what the caller gets.
        var temppath = SaveTempPicture(f);
        string path = GetFileSavePath();
        // The final file gets its own GUID, separate from the temp file's name.
        string filename = Guid.NewGuid().ToString() + extension;
        path += filename;
        return ImgHelper.MakeSmallImg(temppath, path, width, height);
    }
    public static string SavePicture(System.Web.HttpPostedFile f, double width, double height)
    {
        string extension = System.IO.Path.GetExtension(f.FileName.ToLower());
        if (!(extension == ".jpg" || extension == ".png" || extension == ".jpeg" || extension == ".webp" || extension == ".tif" || extension == ".bmp" || extension == ".gif"))
            return "";
        var temppath = SaveTempPicture(f);
        string path = GetFileSavePath();

        string filename = Guid.NewGuid().ToString() + extension;

        path += filename;
        return ImgHelper.MakeSmallImg(temppath, path, width, height);
    }

}
