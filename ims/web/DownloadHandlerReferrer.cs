/*
 * Answers every request it handles with a red notice refusing direct download and a link to the
 * login page, and never sends any file content.
 */
using System.Web;

namespace ims.web
{
    /// <summary>
    /// 直接下载的上传文件的Handler
    /// </summary>
    public class DownloadHandlerReferrer : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // At the site root ApplicationPath is "/", so TrimEnd leaves "" and the link becomes
            // "/login.aspx" rather than "//login.aspx", which a browser would treat as a host
            // name.
            context.Response.Write("<div style='text-align:center;color:#f00;margin:3em;font-size:10.5pt'>不允许直接下载该文件！请登录系统后点击链接来下载。<br /><br /><a href='" + context.Request.ApplicationPath.TrimEnd('/') + "/login.aspx' target='_self'>立即登录</a></div>");
        }

    }
}
