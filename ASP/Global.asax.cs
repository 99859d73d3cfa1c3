/*
 * Runs the web application's lifecycle hooks. At start it records the start time, creates the
 * working folders under the site root and opens and disposes a database connection. At end, if
 * application state holds an "AppUrl", it waits a second and requests that URL. On an unhandled
 * error it builds a log entry from up to three levels of inner exceptions, writes it through
 * funcs.ErrorLog, clears the error and redirects to prompt.aspx or error.htm. When an anonymous
 * visitor signs in, it merges their favorites, shortcuts and cart into the signed-in profile,
 * saves it and then removes the anonymous records.
 */
using System;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.Profile;
using ims.Common;
using ims.Model;
using ims.web;

namespace ASP
{
    public class global_asax : System.Web.HttpApplication
    {
        /// <summary>
        /// Casts the request's profile to ProfileCommon, so during migration it is the profile of
        /// the user who has just signed in.
        /// </summary>
        protected ProfileCommon Profile
        {
            get
            {
                return (ProfileCommon)Context.Profile;
            }
        }

        void Application_Start(object sender, EventArgs e)
        {
            // Stores the local start time in application state, where other code can read it.
            Application["StartAt"] = DateTime.Now;

            // Paths are relative to the application root, and CreateDirectory also creates any
            // missing parent, as for the nested "App_Data/Temp".
            string[] dirs = { "Temp", "Thumbs", "UserFiles", "UploadFiles", "UploadPicts", "InfoAttach", "Templets", "App_Data/Temp" };
            foreach (string d in dirs)
            {
                string path = Server.MapPath("~/" + d);
                if (!(Directory.Exists(path)))
                {
                    Directory.CreateDirectory(path);
                }
            }
            // 打开站点数据库以建表：登录、注册的成员资格也存放在其中
            ims.DAL.Comm.Open().Dispose();
        }

        void Application_End(object sender, EventArgs e)
        {
            //  在应用程序关闭时运行的代码

            if (Application["AppUrl"] != null)
            {
                //不sleep的话，Application会运行多次
                System.Threading.Thread.Sleep(1000);

                //重启动应用程序
                string reboot_url = (string)Application["AppUrl"];
                // The response stream is fetched but not read, and the response is closed to
                // release the connection; a network failure here throws out of Application_End.
                HttpWebRequest myWebRequest = (HttpWebRequest)WebRequest.Create(reboot_url);
                HttpWebResponse myWebResponse = (HttpWebResponse)myWebRequest.GetResponse();
                myWebResponse.GetResponseStream();
                myWebResponse.Close();
            }
        }

        void Application_Error(object sender, EventArgs e)
        {
            // 在出现未处理的错误时运行的代码
            Exception ex = Server.GetLastError();
            // With no pending error there is nothing to log and no redirect is made.
            if (ex == null) { return; }

            //本异常消息仅供自己看
            string msg_my = "";
            // ASP.NET wraps page exceptions in HttpUnhandledException, whose own message is
            // generic, so in that case the user message is built from the inner exception instead.
            if (!(ex is HttpUnhandledException))
            {
                msg_my = ex.Message;
            }

            string logText = "";
            logText += "时间: " + DateTime.Now.ToString() + Environment.NewLine;
            logText += "页面: " + Request.RawUrl + Environment.NewLine;
            logText += "错误: " + ex.Message + Environment.NewLine;

            //异常嵌套
            if (ex.InnerException != null)
            {
                // Concatenating the exception object calls its ToString, so the log gets the first
                // inner exception's type, message and stack trace; deeper levels add only their
                // messages.
                logText += "详细信息: " + ex.InnerException + Environment.NewLine;

                if (msg_my == "")
                {
                    msg_my = ex.InnerException.Message;
                }
                else
                {
                    // Messages run from outer to inner: an outer message "A" with an inner "B"
                    // gives "A <<< B".
                    msg_my += " <<< " + ex.InnerException.Message;
                }


                //异常再嵌套
                if (ex.InnerException.InnerException != null)
                {
                    logText += "上一级错误源信息: " + ex.InnerException.InnerException.Message + Environment.NewLine;
                    // The user message stops at the second inner level, while the log goes one
                    // level deeper.
                    msg_my += " <<< " + ex.InnerException.InnerException.Message;

                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        logText += "上二级错误源信息: " + ex.InnerException.InnerException.InnerException.Message + Environment.NewLine;
                    }
                }
            }

            funcs.ErrorLog(logText);
            // Clearing the error keeps ASP.NET from rendering its own error page, so the redirect
            // below decides what the user sees.
            Server.ClearError();

            #region 页面跳转

            // When prompt.aspx itself fails, redirecting to it again could loop, so the static
            // error.htm is used instead.
            if (Path.GetFileName(Request.FilePath).StartsWith("prompt.aspx", StringComparison.OrdinalIgnoreCase))
            {
                Response.Redirect("~/error.htm");
            }
            else
            {
                // The HTML link is appended and the whole text is URL-encoded, so it travels as
                // the single msg query value.
                string msg = msg_my + "\n<a href='ErrorLog.txt' target='_blank'>点击查看错误日志</a>";
                Response.Redirect("~/prompt.aspx?type=" + PromptType.Failure + "&msg=" + Server.UrlEncode(msg));
            }
            #endregion
        }

        /// <summary>
        /// The session ID is read into a local and never used.
        /// </summary>
        void Session_Start(object sender, EventArgs e)
        {
            // 在新会话启动时运行的代码
            string sid = Session.SessionID;
        }

        void Session_End(object sender, EventArgs e)
        {
            // 在会话结束时运行的代码。
            // 注: 只有在 Web.config 文件中的 sessionstate 模式设置为
            // InProc 时，才会引发 Session_End 事件。如果会话模式
            // 设置为 StateServer 或 SQLServer，则不会引发该事件。
        }

        /// <summary>
        /// Raised when an anonymous visitor authenticates; pe.AnonymousID names the profile kept
        /// before sign-in.
        /// </summary>
        void Profile_MigrateAnonymous(object sender, ProfileMigrateEventArgs pe)
        {
            //copy favorites and shortcuts
            ProfileCommon anonymousProfile = Profile.GetProfile(pe.AnonymousID);

            if (anonymousProfile.Favorites.Count > 0)
            {
                // An empty or null target takes the anonymous dictionary as a whole; otherwise
                // only keys not already present are added, so on a duplicate the signed-in user's
                // value is kept.
                if (Profile.Favorites == null || Profile.Favorites.Count == 0)
                {
                    Profile.Favorites = anonymousProfile.Favorites;
                }
                else
                {
                    foreach (var kv in anonymousProfile.Favorites)
                    {
                        // Lookup and insert use an ObjIndex rebuilt from the key's TempletID and
                        // RecordID, not the anonymous key object itself.
                        var oi = new ObjIndex(kv.Key.TempletID, kv.Key.RecordID);
                        if (!Profile.Favorites.ContainsKey(oi))
                        {
                            Profile.Favorites.Add(oi, kv.Value);
                        }
                    }
                }
            }

            if (anonymousProfile.MyShortcuts.Count > 0)
            {
                if (Profile.MyShortcuts == null || Profile.MyShortcuts.Count == 0)
                {
                    Profile.MyShortcuts = anonymousProfile.MyShortcuts;
                }
                else
                {
                    foreach (var b in anonymousProfile.MyShortcuts)
                    {
                        // Shortcuts merge as a set, and entries already in the list are skipped.
                        if (!Profile.MyShortcuts.Contains(b))
                        {
                            Profile.MyShortcuts.Add(b);
                        }
                    }
                }
            }

            {
                //copy shopping cart
                //匿名情况下添加商品，不保证每一个商品的价格单位都是一样的，所以没必要判断总价格单位，后面单入单出的操作就行。
                if (anonymousProfile.ShoppingCart.Goods.Count > 0)
                {
                    // A null or empty signed-in cart is replaced by the anonymous cart as a whole.
                    if (Profile.ShoppingCart == null || Profile.ShoppingCart.Goods.Count == 0)
                    {
                        //如果未登录用户是空购物车，直接赋值
                        Profile.ShoppingCart = anonymousProfile.ShoppingCart;
                    }
                    else if (anonymousProfile.ShoppingCart.PriceUnit == Profile.ShoppingCart.PriceUnit)
                    {
                        foreach (var oi in anonymousProfile.ShoppingCart.Goods)
                        {
                            // Matching items have their amounts summed: 2 already in the cart plus
                            // 3 from the anonymous cart gives SetQuantity with 5.
                            var orderItem = Profile.ShoppingCart.Find(oi.Tid, oi.Rid);
                            if (orderItem != null)
                            { Profile.ShoppingCart.SetQuantity(oi.Tid, oi.Rid, orderItem.Amount + oi.Amount); }
                            else
                            { Profile.ShoppingCart.Goods.Add(oi); }
                        }
                    }
                    else
                    {
                        //未登录用户添加到购物车里的商品无法所有商品的价格单位始终保持一致
                        //当未登录用户登录后，其购物车里存在的商品的价格单位可能会与登录用户购物车里的商品的价格单位不同，为了简单处理只能清空匿名购物车
                        funcs.ErrorLog("系统中存在价格单位不一致的商品，导致用户登录前的购物车数据被丢弃！");
                    }
                }

                Profile.Save(); //先保存，才能删除

                //delete anonymous user and free anonymous identifier
                Membership.DeleteUser(pe.AnonymousID);
                // The anonymous user and profile are removed by ID only after the merged profile
                // has been saved.
                ProfileManager.DeleteProfile(pe.AnonymousID);
                // Clearing the identifier drops the anonymous cookie, so later requests no longer
                // point at the deleted profile.
                AnonymousIdentificationModule.ClearAnonymousIdentifier();
            }
        }
    }
}
