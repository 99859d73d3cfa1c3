/*
 * Gathers the web layer's shared helpers: binding enum-based choice lists, building pager entries,
 * turning stored field values into HTML, composing link tooltips, streaming downloads, redirecting
 * to the view that suits a data request, and filling detail templates. makeValueHtml is the core
 * renderer. getDetailHtml expands placeholders in a template's HTML through getValueByField, which
 * in turn calls makeValueHtml; nested helper classes carry per-query state into the regex
 * MatchEvaluator callbacks. Global settings come once from DAL.Comm.Vars, while the per-user
 * UserContext is built lazily and cached in session until ClearPowerCache drops it. Most members
 * read HttpContext.Current and so must run inside a request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;

namespace ims.web
{
    public class comm
    {       
        internal static readonly string[] noAuthPages = { "login", "prompt", "reg" };
        /// <summary>
        /// 存放已上传文件的信息，以便在添加/修改对象完成前改头换面，又不违反权限设置
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> UploadedFiles = new Dictionary<string, Dictionary<string, string>>();

        //以下两个静态成员一旦赋初值，将不再修改，因此无需考虑多线程问题
        /// <summary>
        /// 全局（程序级别）环境变量，存放当前组织机构信息、软件系统名称、配置参数等
        /// </summary>
        public static EnvironmentVars Vars = DAL.Comm.Vars;
        /// <summary>
        /// 真实姓名是启用的注册项时为真（是否必填见UserFieldRequired）
        /// </summary>
        public static bool EnRealName = UserFieldEnabled(UserFields.RealName);

        /// <summary>
        /// Runs on first use of comm, after the field initializers, and reads the current request,
        /// so comm must first be touched while a request is in progress. AppUrl is built from the
        /// scheme, host and port plus the application path.
        /// </summary>
        static comm()
        {
            //由于Application_OnStart()中无法出现Http内建对象，现在这里记录应用程序的URL
            HttpContext.Current.Application["AppUrl"] = HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + HttpContext.Current.Request.ApplicationPath;
        }

        /// <summary>
        /// 用户上下文环境，记录当前用户的一些权限信息等
        /// </summary>
        public static UserContext UserContext
        {
            get
            {
                // Built on first access in each session; the constructor queries the database, so
                // later calls reuse the session copy until ClearPowerCache empties the slot.
                if (HttpContext.Current.Session["UserContext"] == null)
                {
                    UserContext uc = new UserContext();
                    HttpContext.Current.Session["UserContext"] = uc;
                    return uc;
                }                
                return (UserContext)HttpContext.Current.Session["UserContext"];
            }
        }

        /// <summary>
        /// Emptying the session slot makes the next UserContext access build a fresh instance;
        /// DAL.Power.ClearPowerCache is called alongside.
        /// </summary>
        public static void ClearPowerCache()
        {
            HttpContext.Current.Session["UserContext"] = null;
            DAL.Power.ClearPowerCache();
        }

        /// <summary>
        /// Each item's text is the enum name followed by 级, and its value is the numeric byte, so 二
        /// becomes the text 二级 with the value 2.
        /// </summary>
        public static void BindSecLevelList(ListControl list)
        {
            list.Items.Clear();

            Type type = typeof(SecLevels);
            string[] names = Enum.GetNames(type);
            foreach (string name in names)
            {
                ListItem item = new ListItem(name + "级");
                item.Value = ((byte)((SecLevels)Enum.Parse(type, name))).ToString();
                list.Items.Add(item);
            }
        }

        /// <summary>
        /// Item values are enum names, to be parsed back with Enum.Parse; the texts come from
        /// getDataTypeName.
        /// </summary>
        public static void BindDataTypeList(ListControl list)
        {
            list.Items.Clear();
            string[] names = Enum.GetNames(typeof(DataType));
            foreach (string name in names)
            {
                DataType dt = (DataType)Enum.Parse(typeof(DataType), name);
                ListItem item = new ListItem(getDataTypeName(dt), name);
                list.Items.Add(item);
            }
        }

        /// <summary>
        /// 根据数据类型取相应的中文名称
        /// </summary>
        public static string getDataTypeName(DataType type)
        {
            // Texts equal the enum names except 是否, which is shown as 是/否; a value outside the
            // enum throws.
            switch (type)
            {
                case DataType.文本:
                    return "文本";
                case DataType.数字:
                    return "数字";
                case DataType.日期时间:
                    return "日期时间";
                case DataType.单选列表:
                    return "单选列表";
                case DataType.多选列表:
                    return "多选列表";
                case DataType.是否:
                    return "是/否";
                case DataType.图片:
                    return "图片";
                case DataType.文件:
                    return "文件";
                case DataType.超链接:
                    return "超链接";
                case DataType.公式:
                    return "公式";
                case DataType.查询:
                    return "查询";
                case DataType.自动编号:
                    return "自动编号";
                case DataType.特殊文本:
                    return "特殊文本";
                case DataType.变量:
                    return "变量";
                case DataType.属性:
                    return "属性";
                default:
                    throw new Exception("意外的DataType枚举值！");
            }
        }

        public static void BindComputeFuncsList(DropDownList ddl)
        {
            ddl.Items.Clear();
            string[] names = Enum.GetNames(typeof(ComputeFunction));
            foreach (string name in names)
            {
                ComputeFunction cf = (ComputeFunction)Enum.Parse(typeof(ComputeFunction), name);
                ddl.Items.Add(new ListItem(getComputeFuncsText(cf), name));
            }
        }

        /// <summary>
        /// 根据统计函数取相应的中文名称
        /// </summary>
        public static string getComputeFuncsText(ComputeFunction cf)
        {
            // Texts equal the enum names; an undefined value throws.
            switch (cf)
            {
                case ComputeFunction.合计:
                    return "合计";
                case ComputeFunction.平均值:
                    return "平均值";
                case ComputeFunction.最大值:
                    return "最大值";
                case ComputeFunction.最小值:
                    return "最小值";
                case ComputeFunction.方差:
                    return "方差";
                case ComputeFunction.标准偏差:
                    return "标准偏差";
                case ComputeFunction.计数:
                    return "计数";
                default:
                    throw new Exception("意外的计算函数枚举值！");
            }
        }

        /// <summary>
        /// Enum.Parse throws for a name that is not a DataType member.
        /// </summary>
        public static string getDataTypeName(string strType)
        {
            DataType dt = (DataType)Enum.Parse(typeof(DataType), strType);
            return getDataTypeName(dt);
        }

        /// <summary>
        /// Binds the raw operator names, so each item's text and value are both the enum name.
        /// </summary>
        public static void BindCondOperators(ListControl list)
        {
            list.DataSource = Enum.GetNames(typeof(CondOperator));
            list.DataBind();
        }

        #region 用户注册参数
        public static bool UserFieldEnabled(UserFields field)
        {
            // A field counts as enabled merely by being present as a key; its bool only says
            // whether it is required.
            return Vars.EnabledUserFields.ContainsKey(field);
        }

        public static bool UserFieldRequired(UserFields field)
        {
            // Presence is checked first, so a disabled field reads as not required instead of the
            // indexer throwing.
            return Vars.EnabledUserFields.ContainsKey(field) && Vars.EnabledUserFields[field];
        }
        #endregion

        /// <summary>
        /// Applies the same Visible flag to every control given; passing none does nothing.
        /// </summary>
        public static void SetVisibility(bool visible, params Control[] ctls)
        {
            foreach (Control ctl in ctls)
                ctl.Visible = visible;
        }

        /// <summary>
        /// 生成页导航下拉列表中的项目
        /// </summary>
        /// <param name="list"></param>
        /// <param name="count">总页数</param>
        /// <param name="curPageIndex">当前页码</param>
        public static void GeneratePagerList(ListControl list, int count, int curPageIndex)
        {
            // Item values are zero-based page indexes and the texts are one-based. Pages near the
            // current one are listed in full, and the pages before and after that window are
            // sampled in at most five even steps, ending with the last page. With count 100 and
            // current index 50 the window is 40 to 60, the head lists indexes 0, 8, 16, 24 and 32,
            // and the tail lists 61, 69, 77, 85 and 93, then 99.
            list.Items.Clear();
            // Pulls an index past the end back to the last page; with count 0 it becomes -1 and
            // the list stays empty.
            curPageIndex = Math.Min(count - 1, curPageIndex);//修正当前页码
            //以下算法保证总是生成包含curPageIndex的最多20个页码，此20个页码在count中的位置不定
            int startPoint = Math.Max(curPageIndex - 10, 0);//起点索引
            int endPoint = Math.Min(startPoint + 20, count - 1);//终点索引

            if (startPoint > 0)
            {
                // The step is ceil(startPoint / 5), at least 1, so the head holds at most five
                // entries below startPoint.
                for (int i = 0; i < startPoint; i += Convert.ToInt32(Math.Ceiling(startPoint / 5.0)))
                {
                    list.Items.Add(new ListItem("第" + (i + 1) + "页", i.ToString()));
                }
            }

            for (int i = startPoint; i <= endPoint; i++)
            {
                list.Items.Add(new ListItem("第" + (i + 1) + "页", i.ToString()));
            }

            if (endPoint < count - 1)
            {
                int j = endPoint + 1;
                bool IsEnd = false;

                // Walks from just past the window in steps of ceil((count - 1 - endPoint) / 5).
                // IsEnd records whether a step landed exactly on the last index; if none did, the
                // last page is appended afterwards so that it is always listed.
                while (j <= count - 1)
                {
                    if (j == count - 1) 
                        IsEnd = true;
                    list.Items.Add(new ListItem("第" + (j + 1) + "页", j.ToString()));
                    j += Convert.ToInt32(Math.Ceiling((count - 1 - endPoint) / 5.0)); 
                }

                if (!IsEnd)
                {
                    list.Items.Add(new ListItem("第" + count + "页", (count - 1).ToString()));
                }
            }
        }

        /// <summary>
        /// Rounds up, so 45 items at 20 per page give 3 pages and 0 items give 0.
        /// </summary>
        public static int getPageCount(int itemsCount, int pageSize)
        {
            return (int)Math.Ceiling(itemsCount / (double)pageSize);
        }

        /// <summary>
        /// Renders one stored value as HTML for field f of record rid. A field the user may not
        /// read becomes a grey mask before the value is examined, and a null or empty value renders
        /// as &amp;nbsp;. Each data type produces its own markup, and some types return at once.
        /// The rest fall through to shared steps that convert line breaks in plain text and wrap
        /// the result in a LinkQuery link when the field has an InnerLink.
        /// </summary>
        public static string makeValueHtml(Field f, int rid, object val)
        {
            TempletPower power = DAL.Power.getTempletPower(f.TempletId);
            if (!DAL.Power.IsReadableField(f, power))
                return "<span class='gray'>******</span>";

            string returnStr = "";

            // funcs.IsNullOrEmpty decides emptiness; when it reports empty, returnStr stays empty
            // and the method returns &nbsp;.
            if (!funcs.IsNullOrEmpty(val))
            {
                switch (f.DataType)
                {
                    case DataType.文本:
                        returnStr = (string)val;
                        break;
                    case DataType.单选列表:
                    case DataType.自动编号:
                        returnStr = HttpUtility.HtmlEncode((string)val);
                        break;
                    case DataType.数字:
                    case DataType.公式:
                        {
                            // Number fields always format as Double; formula fields use the DbType
                            // stored in Argument, so a formula yielding a date, a bool or a string
                            // is shown as such.
                            DbType type = f.DataType == DataType.数字 ? DbType.Double : (DbType)f.Argument;
                            if (type == DbType.Double)
                            {
                                // If the value does not convert to double or the formatting fails,
                                // the raw value is shown through funcs.ObjectToString instead.
                                try
                                {
                                    DAL.Templet.getTempletById(f.TempletId);
                                    returnStr = BLL.Comm.getDoubleTxt(Convert.ToDouble(val), f.NumberFormat, true);
                                }
                                catch
                                {
                                    returnStr = funcs.ObjectToString(val);
                                }
                            }
                            else if (type == DbType.DateTime)
                            {
                                returnStr = BLL.Comm.getDateTimeString((DateTime)val, f.DateTimeType);
                            }
                            else if (type == DbType.Boolean)
                            {
                                // Boolean formulas show the same true.gif or false.gif image as 是否
                                // fields.
                                returnStr = "<img src=\"" + ((bool)val ? "images/true.gif" : "images/false.gif") + "\" />";
                            }
                            else
                            {
                                returnStr = HttpUtility.HtmlEncode((string)val);
                            }
                            break;
                        }
                    case DataType.查询:
                        // Renders through the field that MergeQuerySource returns for this query
                        // field and returns that result directly, so the steps after the switch,
                        // link wrapping included, apply only inside that recursive call.
                        return makeValueHtml(BLL.Field.MergeQuerySource(f), rid, val);
                    case DataType.日期时间:
                        returnStr = BLL.Comm.getDateTimeString((DateTime)val, f.DateTimeType);
                        break;
                    case DataType.多选列表:
                        {
                            if (f.InnerLink != null)
                            {
                                InnerLink innerLink = f.InnerLink.Value;
                                // Multi-select values are stored joined by '|', possibly with
                                // leading or trailing separators; empty entries are dropped, so
                                // "|a|b|" yields a and b.
                                string[] values = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                // When the link has one dynamic condition that compares against
                                // this field itself, each chosen value gets its own LinkQuery link
                                // carrying that value, and the links are joined with 、 instead of
                                // one link wrapping the whole cell.
                                if (innerLink.UseOneDynCondition && string.IsNullOrEmpty(innerLink.DynConditions[0].TargetField))
                                {
                                    Templet tpl = DAL.Templet.getTemplet(innerLink.TempletTable);
                                    if (tpl != null)
                                    {
                                        string fName = innerLink.DynConditions[0].SourceField;
                                        Field targetField = DAL.Field.getField(tpl.ID, fName);
                                        if (targetField != null)
                                        {
                                            StringBuilder sb = new StringBuilder();

                                            if (f != null)
                                            {
                                                fName = targetField.Name;
                                            }
                                            else
                                            {
                                                BaseAttribute attr = (BaseAttribute)Enum.Parse(typeof(BaseAttribute), fName, true);
                                                fName = DAL.Field.getBaseAttrName(attr);
                                            }

                                            // The title reads as the target field's name and the
                                            // operator's enum name; each value and the target
                                            // template name are appended per item.
                                            string title = "查看“" + fName + "”" + innerLink.DynConditions[0].Operator + "“";

                                            for (int i = 0; i < values.Length; i++)
                                            {
                                                sb.Append("<a href='LinkQuery.aspx?fid=" + f.ID + "&value=" + HttpContext.Current.Server.UrlEncode(values[i]) + "' title='" + HttpUtility.HtmlEncode(title + values[i] + "”的『" + tpl.Name + "』") + "' target='_self'>" + HttpUtility.HtmlEncode(values[i]) + "</a>");
                                                if (i < values.Length - 1)
                                                    sb.Append("、");
                                            }
                                            return sb.ToString();
                                        }
                                    }
                                }
                            }
                        }
                        // Without per-value links the separators are trimmed and the rest become
                        // 、, so "|a|b|" shows as a、b; any InnerLink still wraps the whole text
                        // further down.
                        returnStr = HttpUtility.HtmlEncode(((string)val).Trim(new char[] { '|' }).Replace('|', '、'));
                        break;
                    case DataType.是否:
                        returnStr = "<img src=\"" + ((bool)val ? "images/true.gif" : "images/false.gif") + "\" />";
                        break;
                    case DataType.图片:
                        {
                            // Image values are '|'-separated entries, each of the form display
                            // name#stored file name.
                            string[] photos = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (photos.Length > 0)
                            {
                                // Images are listed as named links with a type icon only on
                                // viewData.aspx with ShowAlbumInTable off; every other page, and
                                // viewData with the option on, shows thumbnails.
                                bool isViewData = HttpContext.Current.Request.FilePath.EndsWith("viewData.aspx", StringComparison.OrdinalIgnoreCase);
                                if (isViewData)
                                {
                                    if (Vars.ShowAlbumInTable)
                                    {
                                        return makeThumbsHtml(photos, rid + "_" + f.ID);
                                    }
                                    else
                                    {
                                        StringBuilder sb = new StringBuilder("<ul class='ulimg'>");
                                        foreach (string photo in photos)
                                        {
                                            string[] photoInfo = photo.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                                            // Entries that do not split into exactly two non-empty
                                            // parts are skipped.
                                            if (photoInfo.Length == 2)
                                            {
                                                // The icon name is the text after the last dot of
                                                // the stored file name, so a.jpg picks
                                                // images/fileico/jpg.gif, and a name without a dot
                                                // uses the whole name.
                                                sb.Append("<li><img src='images/fileico/" + HttpUtility.HtmlEncode(photoInfo[1].Substring(photoInfo[1].LastIndexOf(".") + 1)) + ".gif' class='fileico' />");
                                                // The group name, record ID_field ID, is the same
                                                // one that makeThumbsHtml receives for this cell.
                                                sb.Append("<a href='UploadPicts/" + Vars.DatabaseType + "/" + HttpUtility.HtmlEncode(photoInfo[1]) + "' rel='lytebox[" + rid + "_" + f.ID + "]' target='_blank'>" + HttpUtility.HtmlEncode(photoInfo[0]) + "</a></li>");
                                            }
                                        }
                                        return sb.Append("</ul>").ToString();
                                    }
                                }
                                else
                                {
                                    return makeThumbsHtml(photos, rid + "_" + f.ID);
                                }
                            }
                            break;
                        }
                    case DataType.文件:
                        {
                            // Files use the same name#stored-name format as images; each valid
                            // entry becomes an icon plus a link whose click calls the page's
                            // down() with the stored name and the display name.
                            string[] files = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (files.Length > 0)
                            {
                                bool isViewData = HttpContext.Current.Request.FilePath.EndsWith("viewData.aspx", StringComparison.OrdinalIgnoreCase);
                                StringBuilder sb = new StringBuilder("<div class='clear'>");
                                foreach (string file in files)
                                {
                                    string[] fileInfo = file.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (fileInfo.Length == 2)
                                    {
                                        sb.Append("<div class='fileBlock'>");
                                        // Away from viewData.aspx the icon is also bottom-aligned
                                        // and falls back to unknown.gif when no icon exists for
                                        // the extension.
                                        sb.Append("<img src='images/fileico/" + HttpUtility.HtmlEncode(fileInfo[1].Substring(fileInfo[1].LastIndexOf(".") + 1)) + ".gif'" + (isViewData ? "" : " align='absBottom' onerror=\"this.src='images/fileico/unknown.gif'\"") + " class='fileico' />");
                                        sb.Append("<a href='#' onclick='return down(\"" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(fileInfo[1])) + "\",\"" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(fileInfo[0])) + "\");' target='_self'>" + HttpUtility.HtmlEncode(fileInfo[0]) + "</a>");
                                        sb.Append("</div>");
                                    }
                                }
                                return sb.Append("</div>").ToString();
                            }
                            break;
                        }
                    case DataType.超链接:
                        {
                            string[] args = ((string)val).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (args.Length > 0)
                            {
                                string url = args[0];
                                if (!Regex.IsMatch(url, @"^(\w{3,}://)") || Regex.IsMatch(url, @"^(javascript|vbscript)://", RegexOptions.IgnoreCase))
                                    url = "http://" + url;
                                // The second '|' part, when present, is the link text; otherwise
                                // the URL part itself is shown.
                                return "<a href='" + HttpUtility.HtmlEncode(url) + "' target='_blank'>" + HttpUtility.HtmlEncode(args.Length > 1 ? args[1] : args[0]) + "</a>";
                            }
                            break;
                        }
                    case DataType.特殊文本:
                        {
                            SpecialText specialText = (SpecialText)f.Argument;
                            switch (specialText)
                            {
                                case SpecialText.电子邮箱:
                                    // An address becomes a link that calls the page's toSend only
                                    // when the user's mail right allows it; otherwise
                                    // funcs.GetEmailDisplayValue decides the plain display.
                                    if (comm.UserContext.RolePower.MailPower.AllowSend)
                                        return "<a href='#' onclick=\"return toSend('mail', '" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode((string)val)) + "');\">" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                    else
                                        return funcs.GetEmailDisplayValue((string)val);
                                case SpecialText.手机号码:
                                    // Phone numbers get the same treatment, gated by the SMS
                                    // right, and fall back to encoded text.
                                    if (comm.UserContext.RolePower.SmsPower.AllowSend)
                                        return "<a href='#' onclick=\"return toSend('sms', '" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode((string)val)) + "');\">" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                    else
                                        return HttpUtility.HtmlEncode((string)val);
                                case SpecialText.QQ号码:
                                    return "<a href='tencent://message/?uin=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode((string)val)) + "' target='_blank'>" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                case SpecialText.MSN号码:
                                    return "<a href='msnim:chat?contact=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode((string)val)) + "' target='_blank'>" + HttpUtility.HtmlEncode((string)val) + "</a>";
                                default:
                                    return HttpUtility.HtmlEncode((string)val);
                            }
                        }
                    case DataType.变量:
                        // A variable value may arrive as a DateTime, which is shown with seconds,
                        // or as a string.
                        if (val is DateTime)
                            returnStr = BLL.Comm.getDateTimeString((DateTime)val, DateTimeType.YMD_HMS);
                        else
                            returnStr = HttpUtility.HtmlEncode((string)val);
                        break;
                    case DataType.属性:
                        // Argument holds the BaseAttribute. Modified is a date, SecLevel becomes
                        // images/secN.gif for level N, and Builder or LastMender are shown as
                        // encoded text.
                        switch ((BaseAttribute)(f.Argument))
                        {
                            case BaseAttribute.Modified:
                                returnStr = BLL.Comm.getDateTimeString((DateTime)val, DateTimeType.YMD_HMS);
                                break;
                            case BaseAttribute.SecLevel:
                                returnStr = "<img src='images/sec" + Convert.ToByte(val) + ".gif' />";
                                break;
                            default:
                                returnStr = HttpUtility.HtmlEncode((string)val);
                                break;
                        }
                        break;
                    default:
                        throw new Exception("意外的字段数据类型！");
                }
            }

            // Covers both an empty input and a type branch that produced nothing, such as an image
            // value made only of separators.
            if (string.IsNullOrEmpty(returnStr))
                return "&nbsp;";

            //文本框支持换行及多余空格
            if (f.DataType == DataType.文本 && !f.EnEditor)
                returnStr = funcs.ToHtml(returnStr);

            // With an InnerLink, the finished HTML becomes the text of one LinkQuery link. A
            // single dynamic condition on this field passes the value itself as value=; any other
            // setup passes the record ID as rid= instead.
            if (f.InnerLink != null)
            {
                string href;
                string str = funcs.ObjectToString(val);
                if (f.InnerLink.Value.UseOneDynCondition && string.IsNullOrEmpty(f.InnerLink.Value.DynConditions[0].TargetField))
                    href = "LinkQuery.aspx?fid=" + f.ID + "&value=" + HttpContext.Current.Server.UrlEncode(str);
                else
                    href = "LinkQuery.aspx?fid=" + f.ID + "&rid=" + rid;

                // The tooltip names a boolean as 是 or 否 instead of using the string form of the
                // bool.
                if (f.DataType == DataType.是否)
                    str = (bool)val ? "是" : "否";

                return "<a href='" + href + "' title='" + HttpUtility.HtmlEncode(getInnerLinkToolTip(f, str, (InnerLink)f.InnerLink)) + "' target='_self'>" + returnStr + "</a>";
            }
            else
            {
                return returnStr;
            }
        }

        /// <summary>
        /// Builds the plain-text tooltip that says where an InnerLink leads. A directory target
        /// names the directory, or yields an empty string when BLL.Dir finds none. A template
        /// target names the template and, if set, the saved filter, then each dynamic condition as
        /// target field, operator, and either the clicked value or the current record's field,
        /// joined by 并且 or 或者. Any exception in the template branch, such as a missing target
        /// template, returns an empty string.
        /// </summary>
        public static string getInnerLinkToolTip(Field curField, string value, InnerLink innerLink)
        {
            StringBuilder sb = new StringBuilder();
            if (innerLink.Target == InnerLinkTarget.Dir)
            {
                Dir dir = BLL.Dir.getDirById(innerLink.TargetDirID);
                if (dir != null)
                {
                    sb.Append("链接到：“" + dir.DirName + "”目录");
                }
            }
            else
            {
                Templet targetTpl = DAL.Templet.getTemplet(innerLink.TempletTable);
                try
                {
                    bool useDynConditions = (innerLink.DynConditions != null && innerLink.DynConditions.Count > 0);
                    if (!string.IsNullOrEmpty(innerLink.Filter))
                    {
                        sb.Append("链接到：『" + targetTpl.Name + "』的“" + innerLink.Filter + "”");
                    }
                    else if (!useDynConditions) //没有指定过滤器并且不使用动态条件的情况下不显示过滤条件
                    {
                        return "链接到：『" + targetTpl.Name + "』";
                    }

                    if (useDynConditions)
                    {
                        for (int i = 0; i < innerLink.DynConditions.Count; i++)
                        {
                            DynCondition dc = innerLink.DynConditions[i];
                            string strCondOp = dc.Operator.ToString();

                            // Conditions whose field no longer exists in the target template are
                            // left out of the text.
                            Field target = DAL.Field.getField(targetTpl.ID, dc.SourceField);
                            if (target == null)
                                continue;

                            Field reference;
                            if (string.IsNullOrEmpty(dc.TargetField))
                                reference = curField;
                            else
                                reference = DAL.Field.getField(curField.TempletId, dc.TargetField);

                            // For date targets the ordering operators are reworded to 晚于, 不早于, 早于
                            // and 不晚于; 等于 and 不等于 keep their enum names.
                            if (DAL.Field.getDbtype(target) == DbType.DateTime)
                            {
                                switch (dc.Operator)
                                {
                                    case CondOperator.大于:
                                        strCondOp = "晚于";
                                        break;
                                    case CondOperator.大于或等于:
                                        strCondOp = "不早于";
                                        break;
                                    case CondOperator.小于:
                                        strCondOp = "早于";
                                        break;
                                    case CondOperator.小于或等于:
                                        strCondOp = "不晚于";
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (sb.Length > 0)
                            {
                                // A named filter is written first, so LogicOperators[i] joins it
                                // to condition i; without one, LogicOperators[i-1] joins condition
                                // i to the one before. Because of the sb.Length test, the first
                                // condition written without a filter gets no connective.
                                LogicOperator op = string.IsNullOrEmpty(innerLink.Filter) ? innerLink.LogicOperators[i - 1] : innerLink.LogicOperators[i];
                                sb.Append("，" + (op == LogicOperator.并且 ? "并且" : "或者"));
                            }

                            if (reference != null)
                            {
                                // Comparing with the link's own field quotes the clicked value;
                                // comparing with another field writes 当前 followed by that field's
                                // name.
                                if (reference.ID == curField.ID)
                                    sb.Append("“" + target.Name + "”" + strCondOp + "“" + value + "”");
                                else
                                    sb.Append("“" + target.Name + "”" + strCondOp + "当前“" + reference.Name + "”");
                            }
                        }

                        // Without a filter, the 链接到： prefix and the template suffix are added
                        // around the conditions at the end; with a filter, the prefix was written
                        // at the start. For example, one 等于 condition gives 链接到：“F”等于“v”的『T』.
                        if (string.IsNullOrEmpty(innerLink.Filter))
                        {
                            sb.Insert(0, "链接到：").Append("的『" + targetTpl.Name + "』");
                        }
                    }
                }
                catch
                {
                    return "";
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each photo entry becomes an anchor to the uploaded file under UploadPicts/DatabaseType,
        /// with a Thumb.ashx thumbnail as its background. Entries are split with
        /// StringSplitOptions.None, so only strings holding exactly one '#' qualify; groupName ties
        /// the anchors into one lyteshow set.
        /// </summary>
        private static string makeThumbsHtml(string[] photos, string groupName)
        {
            StringBuilder sb = new StringBuilder("<div class='clear'>");
            foreach (string photo in photos)
            {
                string[] arr = photo.Split(new char[] { '#' }, StringSplitOptions.None);
                if (arr.Length == 2)
                {
                    sb.Append("<a href='UploadPicts/" + Vars.DatabaseType + "/" + HttpUtility.HtmlEncode(arr[1]) + "' title='" + HttpUtility.HtmlEncode(arr[0]) + "' rel='lyteshow[" + groupName + "]' target='_blank'>");
                    sb.Append("<div class='imgBlock' style='background:url(\"Thumb.ashx?src=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(arr[1])) + "\") no-repeat 50% 50%'></div></a>");
                }
            }
            return sb.Append("</div>").ToString();
        }

        #region 文件下载
        /// <summary>
        /// Sends obj to the client as a binary-serialized attachment. The file name first goes
        /// through funcs.SpecificCharsProcess and then URL encoding. Any buffered content is
        /// cleared first, and Response.End stops the request afterwards, so nothing after this call
        /// runs.
        /// </summary>
        public static void ForDownload(object obj,string fileName)
        {
            fileName = funcs.SpecificCharsProcess(fileName, funcs.SpecificCharsClass.ShenSuanZi, funcs.SpecificCharsProcessMode.Encrypt);
            fileName = HttpContext.Current.Server.UrlEncode(fileName);/*解决文件名含"?"报错问题*/
            HttpResponse r = HttpContext.Current.Response;
            r.ClearContent();
            r.AppendHeader("Content-Disposition", "attachment;filename=" + fileName);
            r.ContentType = "application/x-msdownload";
            r.Charset = "";
            BinaryFormatter b = new BinaryFormatter();
            using (MemoryStream ms = new MemoryStream())
            {
                b.Serialize(ms, obj);
                // Rewinding is needed because Serialize leaves the stream positioned at its end.
                ms.Position = 0;
                byte[] bufferbyte = new byte[ms.Length];
                ms.Read(bufferbyte, 0, bufferbyte.Length);
                r.BinaryWrite(bufferbyte);
            }
            r.End();
        }

        /// <summary>
        /// Streams a file from disk as an attachment in 10000-byte chunks, flushing after each one,
        /// and stops early once the client disconnects by forcing size below zero. A missing file
        /// throws after the response is cleared but before any header is set. Firefox receives the
        /// bare file name and other browsers a URL-encoded one. Response.End finishes the request
        /// whether or not the whole file was sent.
        /// </summary>
        public static void ToDownloadFile(string filePath)
        {
            HttpContext.Current.Response.Clear();
            if (!File.Exists(filePath))
            {
                throw new Exception("文件不存在!");
            }
            byte[] bw = new byte[10000];
            using (FileStream fs = File.OpenRead(filePath))
            {
                long size = fs.Length;
                HttpContext.Current.Response.ContentType = "application/octet-stream";  //设置输出流格式  
                if (HttpContext.Current.Request.Browser.Browser.IndexOf("Firefox", StringComparison.OrdinalIgnoreCase) == -1)
                    HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;filename=" + HttpContext.Current.Server.UrlEncode(Path.GetFileName(filePath)));
                else
                    HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment;filename=" + Path.GetFileName(filePath));
                while (size > 0)
                {
                    if (HttpContext.Current.Response.IsClientConnected)
                    {
                        int length = fs.Read(bw, 0, bw.Length);
                        HttpContext.Current.Response.OutputStream.Write(bw, 0, length);
                        HttpContext.Current.Response.Flush();
                        size -= length;
                    }
                    else
                    {
                        size = -1;
                    }
                }
            }
            HttpContext.Current.Response.End();
        }
        #endregion

        /// <summary>
        /// 获得授权类型的中文显示字符串
        /// </summary>
        public static string getLicenseTypeText(LicenseType licenseType)
        {
            // Every licensed type maps to the same registered text; only Unregistered differs.
            switch (licenseType)
            {
                case LicenseType.Unregistered:
                    return "未注册";
                case LicenseType.Trial:
                case LicenseType.NonCommercial:
                case LicenseType.Standard:
                case LicenseType.Professional:
                    return "已注册";
                default:
                    throw new Exception("意外的许可类型！");
            }
        }

        /// <summary>
        /// Computes the record index list through BLL.ObjItem.GetObjIndexes and then redirects to
        /// the page that should show it. Response.Redirect ends the request, so code after a call
        /// to this method does not run.
        /// </summary>
        public static void toShowData(getData_setting setting)
        {
            switch (setting.Way)
            {
                // Argument is cast to an int and passed to ToViewPage as a template ID.
                case GettingDataWay.OpenDir:
                    BLL.ObjItem.GetObjIndexes(setting, true);
                    ToViewPage((int)setting.Argument);
                    break;
                case GettingDataWay.OpenFilter:
                    BLL.ObjItem.GetObjIndexes(setting, true);
                    // Without filters it falls back to dir.aspx?id= with Argument; otherwise the
                    // first filter's template decides the view.
                    if (setting.Filters == null || setting.Filters.Count == 0)
                        HttpContext.Current.Response.Redirect("dir.aspx?id=" + (int)setting.Argument);
                    else
                    {
                        Filter fr = setting.Filters[0];
                        ToViewPage(fr.TempletID);
                    }
                    break;
                case GettingDataWay.OpenDefFilter:
                    // Argument here is a pair of an int and a filter name; this branch skips
                    // GetObjIndexes and hands both to advSearch.aspx in the query string.
                    KeyValuePair<int, string> tidFilterName = (KeyValuePair<int, string>)setting.Argument;
                    HttpContext.Current.Response.Redirect("advSearch.aspx?tid=" + tidFilterName.Key + "&mode=applyFilter&FilterName=" + HttpContext.Current.Server.UrlEncode(tidFilterName.Value));
                    break;
                case GettingDataWay.Search:
                case GettingDataWay.LinkQuery:
                case GettingDataWay.DynQueryAndLinkQuery:                
                case GettingDataWay.BuildChart:
                    BLL.ObjItem.GetObjIndexes(setting, true);
                    // When every result shares one template, that template's default view is used;
                    // mixed results go to the overview list for charts and to viewObj otherwise.
                    KeyValuePair<bool, int> isInSameTemplet = BLL.ObjItem.InSameTemplet();
                    if (isInSameTemplet.Key)
                        ToViewPage(isInSameTemplet.Value);
                    else if (setting.Way == GettingDataWay.BuildChart)
                        ToViewPage(DataViews.OverviewList);
                    else
                        ToViewPage(DataViews.ViewObj);
                    break;
                default:
                    throw new Exception("意外的GettingDataWay枚举值！");
            }
        }

        /// <summary>
        /// Throws if the template no longer exists; otherwise redirects to the view set as its
        /// default.
        /// </summary>
        public static void ToViewPage(int tid)
        {
            Templet tpl = DAL.Templet.getTempletById(tid);
            if (tpl == null)
                throw new Exception("指定的模板不存在，可能已被删除！");
            ToViewPage(tpl.ViewSetting.DefaultView);
        }

        public static void ToViewPage(DataViews view)
        {
            string url;
            switch (view)
            {
                case DataViews.ViewObj:
                    url = "viewObj.aspx";
                    break;
                case DataViews.ViewData:
                    // Adds a parameter derived from DateTime.Now so that successive redirects
                    // produce differing URLs.
                    url = "viewData.aspx?timestamp=" + DateTime.Now.GetHashCode();
                    break;
                case DataViews.OverviewList:
                    url = "overview.aspx";
                    break;
                case DataViews.DetailList:
                    url = "detail.aspx";
                    break;
                case DataViews.BuildChart:
                    url = "BuildChart.aspx";
                    break;
                case DataViews.StatisticsReport:
                    url = "report.aspx";
                    break;                
                default:
                    throw new Exception("意外的DataViews枚举值！");
            }
            HttpContext.Current.Response.Redirect(url);
        }

        #region 快捷方式
        /// <summary>
        /// 将当前等价对象添加到当前用户的快捷方式列表中
        /// </summary>
        /// <param name="shortcut">快捷方式</param>
        public static void AddShortcut(Shortcut shortcut)
        {
            // The profile list may be absent for a new user. Contains relies on Shortcut.Equals,
            // so a URL already present in any letter case is not added again, and the profile is
            // written only when the list changes.
            List<Shortcut> myShortcuts = (List<Shortcut>)HttpContext.Current.Profile.GetPropertyValue("MyShortcuts");
            if (myShortcuts == null)
            {
                myShortcuts = new List<Shortcut>();
            }
            if (!myShortcuts.Contains(shortcut))
            {
                myShortcuts.Add(shortcut);
                HttpContext.Current.Profile.SetPropertyValue("MyShortcuts", myShortcuts);
            }
        }
        #endregion

        #region 辅助统计图表
        /// <summary>
        /// Item values are enum names, and the texts are the single-character labels from
        /// getDateSectionDisplayText.
        /// </summary>
        public static void GenerateDateSectionList(ListControl list)
        {
            list.Items.Clear();
            string[] names = Enum.GetNames(typeof(DateSection));
            foreach (string name in names)
            {
                DateSection ds = (DateSection)Enum.Parse(typeof(DateSection), name);
                ListItem item = new ListItem(getDateSectionDisplayText(ds), name);
                list.Items.Add(item);
            }
        }

        /// <summary>
        /// Maps each relative date choice to its short prefix word; an undefined value throws.
        /// </summary>
        public static string getDatePartDisplayText(DatePart datePart)
        {
            switch (datePart)
            {
                case DatePart.第n之前的:
                    return "上";
                case DatePart.第n:
                    return "本";
                case DatePart.第n之后的:
                    return "下";
                case DatePart.过去的n到现在的:
                    return "过去";
                case DatePart.现在的n到未来的:
                    return "未来";
                default:
                    throw new Exception("意外的DatePart枚举值！");
            }
        }

        public static string getDateSectionDisplayText(DateSection dateSection)
        {
            switch (dateSection)
            {
                case DateSection.月:
                    return "月";
                case DateSection.周:
                    return "周";
                case DateSection.季度:
                    return "季";
                case DateSection.年:
                    return "年";
                case DateSection.日:
                    return "日";
                default:
                    throw new Exception("意外的DateSection枚举值！");
            }
        }
        #endregion

        /// <summary>
        /// Registers a startup script under the fixed key ShowPopHelp, so at most one pop-up help
        /// call is emitted per page, with 3000 as the script's second argument. The current handler
        /// must be a Page for the cast to succeed.
        /// </summary>
        public static void ProcessPopHelp(string subject)
        {
            if (AllowShowPopHelp(subject))
            {
                ((System.Web.UI.Page)HttpContext.Current.Handler).ClientScript.RegisterStartupScript(
                     typeof(System.Web.UI.Page), "ShowPopHelp", "ShowPopHelp('" + subject + "', 3000);", true);
            }
        }

        /// <summary>
        /// Both the application switch and the user's own flag must allow help. Beyond that, a
        /// subject shows unless the user's PopHelper profile lists it as closed, and a user with no
        /// PopHelper sees every subject.
        /// </summary>
        public static bool AllowShowPopHelp(string subject)
        {
            if (!Vars.AllowPopHelp || !UserContext.AllowPopHelper)
                return false;
            PopHelper helper = (PopHelper)HttpContext.Current.Profile.GetPropertyValue("PopHelper");
            return helper == null || helper.AllowShow(subject);
        }

        /// <summary>
        /// Makes use of a related control select btn on the client: drop-down lists and radio
        /// buttons on click, text boxes on focus; other control types are ignored.
        /// </summary>
        public static void SetAutoCheck(Control btn, params Control[] ctls)
        {
            foreach (Control ctl in ctls)
            {
                if (ctl is DropDownList)
                    (ctl as DropDownList).Attributes["onclick"] = "$('#" + btn.ClientID + "').attr('checked', true);";
                else if (ctl is TextBox)
                    (ctl as TextBox).Attributes["onfocus"] = "$('#" + btn.ClientID + "').attr('checked', true);";
                else if (ctl is RadioButton)
                    (ctl as RadioButton).Attributes["onclick"] = "$('#" + btn.ClientID + "').attr('checked', true);";
            }
        }

        /// <summary>
        /// Labels the interval from dt1 to dt2. Minute, hour, day, calendar month and calendar year
        /// are tried in that order. If the interval is at most one such unit and is exactly one
        /// unit with dt1 aligned to it, only dt1 is printed at that unit's precision. A First item
        /// also qualifies when dt2 is aligned, and a Last item when dt1 is aligned. Anything else
        /// prints both ends at the precision their components need, joined by ～.
        /// </summary>
        public static string getTimeSpanText(DateTime dt1, DateTime dt2, ItemLocation location)
        {
            TimeSpan ts = dt2.Subtract(dt1);
            if (ts.TotalMinutes <= 1)
            {
                // For example, dt1 at 10:05:00 and dt2 at 10:06:00 give TotalMinutes 1 with
                // dt1.Second 0, so the label is dt1 formatted as yy-M-d H:mm.
                if (ts.TotalMinutes == 1 && dt1.Second == 0)
                {
                    return dt1.ToString("yy-M-d H:mm");
                }

                if (location == ItemLocation.First && dt2.Second == 0)
                {
                    return dt1.ToString("yy-M-d H:mm");
                }

                if (location == ItemLocation.Last && dt1.Second == 0)
                {
                    return dt1.ToString("yy-M-d H:mm");
                }
            }
            else if (ts.TotalHours <= 1)
            {
                if (ts.TotalHours == 1 && dt1.Second == 0 && dt1.Minute == 0)
                {
                    return dt1.ToString("yy-M-d H时");
                }

                if (location == ItemLocation.First && dt2.Second == 0 && dt2.Minute == 0)
                {
                    return dt1.ToString("yy-M-d H时");
                }

                if (location == ItemLocation.Last && dt1.Second == 0 && dt1.Minute == 0)
                {
                    return dt1.ToString("yy-M-d H时");
                }
            }
            else if (ts.TotalDays <= 1)
            {
                if (ts.TotalDays == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy-M-d");
                }

                if (location == ItemLocation.First && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
                {
                    return dt1.ToString("yyyy-M-d");
                }

                if (location == ItemLocation.Last && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy-M-d");
                }
            }
            else if (dt1.AddMonths(1) >= dt2)
            {
                // Exactly one calendar month starting on the 1st at midnight prints as the yyyy年M月
                // form of dt1.
                if (dt1.AddMonths(1) == dt2 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年M月");
                }

                if (location == ItemLocation.First && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
                {
                    return dt1.ToString("yyyy年M月");
                }

                if (location == ItemLocation.Last && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年M月");
                }
            }
            else if (dt1.AddYears(1) >= dt2)
            {
                if (dt1.AddYears(1) == dt2 && dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年");
                }

                if (location == ItemLocation.First && dt2.Month == 1 && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
                {
                    return dt1.ToString("yyyy年");
                }

                if (location == ItemLocation.Last && dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0)
                {
                    return dt1.ToString("yyyy年");
                }
            }

            // Falls back to a range. The format is the coarsest one at which both ends have zero
            // smaller components: two midnights that are not month starts give yy-M-d～yy-M-d, and
            // any nonzero second forces full seconds on both ends.
            string fmt;
            if (dt1.Month == 1 && dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                && dt2.Month == 1 && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                fmt = "yyyy";
            }
            else if (dt1.Day == 1 && dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                && dt2.Day == 1 && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                fmt = "yy年M月";
            }
            else if (dt1.Hour == 0 && dt1.Minute == 0 && dt1.Second == 0
                && dt2.Hour == 0 && dt2.Minute == 0 && dt2.Second == 0)
            {
                fmt = "yy-M-d";
            }
            else if (dt1.Minute == 0 && dt1.Second == 0
                && dt2.Minute == 0 && dt2.Second == 0)
            {
                fmt = "yy-M-d H时";
            }
            else if (dt1.Second == 0 && dt2.Second == 0)
            {
                fmt = "yy-M-d H:mm";
            }
            else
            {
                fmt = "yy-M-d H:mm:ss";
            }
            return dt1.ToString(fmt) + "～" + dt2.ToString(fmt);
        }

        /// <summary>
        /// 用于搜索框自动提示
        /// </summary>
        /// <param name="prefixText"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static string[] GetCompletionList(string prefixText, int count, string srcId)
        {
            //srcId是要获取值列表的字段的ID或ID|BaseAttr形式的字符串
            int tmpId;
            Field targetField;
            // A plain integer is looked up as a field ID; otherwise there must be exactly two
            // parts, a numeric template ID and a name that DAL.Field.IsAttrField accepts.
            if (int.TryParse(srcId, out tmpId))
            {
                targetField = DAL.Field.getFieldById(tmpId);
            }
            else
            {
                string[] split = srcId.Split(new char[] { '|' });
                if (split.Length != 2)
                    return new string[] { };
                if (!int.TryParse(split[0], out tmpId))
                    return new string[] { };
                if (!DAL.Field.IsAttrField(split[1]))
                    return new string[] { };
                targetField = DAL.Field.getField(tmpId, split[1]);
            }

            // Unknown or unreadable fields yield an empty array rather than an error.
            if (targetField == null || !DAL.Power.IsReadableField(targetField))
                return new string[] { };

            // How many values come back and how they match the prefix is up to
            // DAL.Field.getValuesForField; the StringCollection is copied into a plain array.
            StringCollection arr = DAL.Field.getValuesForField(targetField, prefixText, count);
            string[] rtn = new string[arr.Count];
            arr.CopyTo(rtn, 0);

            return rtn;
        }

        #region 查看单条数据的详细信息

        /// <summary>
        /// Fills a detail template's HTML for one record. [field] stands for the record's own
        /// fields, $Dn.[field] for the first item of related query n, $Dn.[field].R for all of its
        /// items, $Dn.OrderNumber for a row number, and $Name$ for system values. Related queries
        /// are expanded first so that their [field] parts are not taken as the record's own fields,
        /// and placeholders that resolve to nothing are mostly left in place.
        /// </summary>
        public static string getDetailHtml(string html, ObjItem objItem)
        {
            DetailContext context = new DetailContext();
            context.objItem = objItem;
            //有哪子数据查询
            Templet templet = DAL.Templet.getTempletById(context.objItem.TempletId);
            if (templet.ViewSetting.Querys != null && templet.ViewSetting.Querys.Count > 0)
            {
                QueryRef queryRef = new QueryRef();
                // queryRef is one shared instance whose refName is updated for each query; the
                // helper objects built below read it during the Regex.Replace calls of the same
                // iteration.
                foreach (RelatedQuery rq in templet.ViewSetting.Querys)
                {
                    queryRef.refName = rq.RefName;
                    int index = html.IndexOf(queryRef.refName + ".");
                    if (index != -1)
                    {
                        // The row around the first mention is the text from the last <tr before it
                        // to the first /tr> after it. It counts as one row only when that slice
                        // holds a single /tr>, that is, when no row closes between that <tr and
                        // the placeholder.
                        int trStart = html.Substring(0, index).LastIndexOf("<tr");
                        int trEnd = html.IndexOf("/tr>", index + 4);
                        bool oneTR = false;
                        if (trStart > -1 && trEnd > trStart)
                        {
                            string trHtml = html.Substring(trStart, (trEnd - trStart) + 4);
                            oneTR = Regex.Matches(trHtml, "/tr>").Count == 1;
                            if (oneTR)
                            {
                                QueryRows rows = new QueryRows();
                                rows.queryRef = queryRef;
                                rows.context = context;
                                context.muliRow = new StringBuilder();
                                rows.subObjs = getQueryObjItems(rq, context.objItem);
                                // A null result means the target template, a configured filter or
                                // a compared field is gone; the query is then skipped and its
                                // placeholders stay in the HTML.
                                if (rows.subObjs == null)
                                    continue;
                                if (rows.subObjs.Count == 0)
                                {
                                    // With no matching items, every placeholder of this query,
                                    // with or without .R and including OrderNumber, is removed
                                    // from the whole HTML.
                                    html = Regex.Replace(html, queryRef.refName.Replace("$", @"\$") + @"\.((\[\w{7,21}\])|OrderNumber)(\.R)?", "", RegexOptions.IgnoreCase);
                                    continue;
                                }
                                // A .R placeholder in the row makes the row repeat once per item:
                                // each copy gets that item's values, other queries' placeholders
                                // in it become empty, and OrderNumber counts from 1. The copies
                                // replace the original row, so with three items a row holding
                                // $D1.[f].R and $D1.OrderNumber becomes three rows numbered 1 to
                                // 3.
                                if (Regex.IsMatch(trHtml, queryRef.refName.Replace("$", @"\$") + @"\.\[(?<fieldName>\w{7,21})\].R", RegexOptions.IgnoreCase))
                                {
                                    QueryRow row = new QueryRow();
                                    row.rows = rows;
                                    row.queryRef = queryRef;
                                    row.context = context;
                                    row.index = 0;
                                    for (; row.index < rows.subObjs.Count; row.index++)
                                    {
                                        string returnStr = Regex.Replace(trHtml, @"(?<varname>\$[dD][0-9])\.\[(?<fieldName>\w{7,21})\](\.R)?", new MatchEvaluator(row.GetRowValue), RegexOptions.IgnoreCase);
                                        returnStr = Regex.Replace(returnStr, queryRef.refName.Replace("$", @"\$") + @"\.OrderNumber", new MatchEvaluator(row.GetOrderNumber), RegexOptions.IgnoreCase);
                                        context.muliRow.Append(returnStr);
                                    }
                                    html = html.Substring(0, trStart) + context.muliRow.ToString() + html.Substring(trEnd + 4);
                                }
                                else
                                {
                                    // Without .R in the row, each $Dn.[field] anywhere in the HTML
                                    // shows the first item's value, and a field that is not found
                                    // becomes empty text.
                                    html = Regex.Replace(html, queryRef.refName.Replace("$", @"\$") + @"\.\[(?<fieldName>\w{7,21})\]", new MatchEvaluator(rows.GetFirstValue));
                                }

                            }
                        }
                        // Placeholders not inside a single row are filled from the whole item
                        // list: joined values for .R tags and the first item's value for the rest.
                        if (!oneTR)
                        {
                            //以上未截获则使用如下
                            QueryValues values = new QueryValues();
                            values.queryRef = queryRef;
                            values.context = context;
                            values.subObjs = getQueryObjItems(rq, context.objItem);
                            if (values.subObjs != null)
                            {
                                if (values.subObjs.Count == 0)
                                {
                                    html = Regex.Replace(html, queryRef.refName.Replace("$", @"\$") + @"\.((\[\w{7,21}\])|OrderNumber)(\.R)?", "", RegexOptions.IgnoreCase);
                                }
                                else
                                {
                                    html = Regex.Replace(html, queryRef.refName.Replace("$", @"\$") + @"\.\[(?<fieldName>\w{7,21})\](\.R)?", new MatchEvaluator(values.GetValues), RegexOptions.IgnoreCase);
                                }
                            }
                        }
                    }
                }
            }
            // Field tags are 7 to 21 word characters. A leading underscore selects the alternative
            // rendering in getValueByField, and names that match no field stay as written.
            html = Regex.Replace(html, @"\[(?<fieldName>\w{7,21})\]", new MatchEvaluator(context.GetFieldValue));

            //处理系统常量变量
            html = Regex.Replace(html, @"\$[a-zA-Z]{2,16}\$", new MatchEvaluator(context.GetVariableValue), RegexOptions.IgnoreCase);

            //替换带链接的选择列表为不带链接的版本，防止与页面中已有的链接冲突
            html = Regex.Replace(html, @"(?<start><a [^>]*>)(?<inner>((?<link><a[^>]*>.*?</a>)|.)*?)</a>", m =>
            {
                // Only matches that captured a nested anchor are rewritten: every a start and end
                // tag inside them is stripped and the text kept, while anchors without nested ones
                // come back unchanged.
                return m.Groups["link"].Success ? m.Groups["start"].Value + new Regex(@"<(/?a[^>]*)?>", RegexOptions.IgnoreCase).Replace(m.Groups["inner"].Value, "") + "</a>"
                : m.Value;
            }, RegexOptions.IgnoreCase);
            /*处理完成*/
            return html;
        }

        /// <summary>
        /// 获取相关查询项
        /// </summary>
        /// <param name="rq"></param>
        /// <param name="objItem"></param>
        /// <returns></returns>
        private static List<ObjItem> getQueryObjItems(RelatedQuery rq, ObjItem objItem)
        {
            // Resolves a related query into the target template's items for this record, sorted by
            // the query's SortField and SortDirection. Null signals that the template, a named
            // filter or a compared field has vanished, which callers treat as nothing to show.
            // Without dynamic conditions the named filter is used as it is.
            Templet targetTpl = DAL.Templet.getTemplet(rq.TempletTable);
            if (targetTpl == null)
                return null;

            Filter filter = null;
            bool useDynConditions = (rq.DynConditions != null && rq.DynConditions.Count > 0);
            if (!useDynConditions)
            {
                if (!string.IsNullOrEmpty(rq.Filter))
                {
                    filter = targetTpl.Filters.Find(delegate(Filter item) { return item.Name == rq.Filter; });
                    if (filter == null) //之前使用了过滤器，现在过滤器没了的话只好返回，以免得到意外的结果 
                        return null;
                }
            }

            if (useDynConditions)
            {
                if (!string.IsNullOrEmpty(rq.Filter))
                {
                    filter = targetTpl.Filters.Find(delegate(Filter item) { return item.Name == rq.Filter; });
                    if (filter != null)
                        filter = (Filter)funcs.FullClone(filter);
                }
                if (filter == null)
                {
                    filter = new Filter();
                    filter.TempletID = targetTpl.ID;
                }
                // The name is replaced whether the filter was cloned or newly created.
                filter.Name = "『" + targetTpl.Name + "』的查询结果";
                //创建动态查询条件
                foreach (DynCondition dv in rq.DynConditions)
                {
                    FilterCondition fc = new FilterCondition();
                    // Condition indexes continue after the filter's own conditions, so a filter
                    // with two conditions gets dynamic ones numbered 3 and 4.
                    fc.CondIndex = Convert.ToByte(filter.Filters.Count + 1);
                    fc.FieldName = dv.SourceField;
                    string targetField = dv.TargetField;
                    // Here TargetField names the field of the current record whose value is
                    // compared, and that field's type decides whether the value goes to BoolValue
                    // or to Value1.
                    Field compField = DAL.Field.getField(objItem.TempletId, targetField);
                    if (compField == null) //原字段已经不存在
                        return null; //以显示无
                    fc.DataType = compField.DataType;
                    fc.Operator = dv.Operator;
                    object itemValue = null;
                    if (compField.DataType != DataType.属性)
                    {
                        // Ordinary fields are found in Data by FieldName rather than by Field key;
                        // if none matches, the value stays null.
                        foreach (KeyValuePair<Field, object> kv in objItem.Data)
                            if (kv.Key.FieldName == targetField)
                            {
                                itemValue = kv.Value;
                                break;
                            }
                    }
                    else
                    {
                        itemValue = DAL.ObjItem.getAttrValue(objItem, (BaseAttribute)compField.Argument);
                    }
                    if (compField.DataType == DataType.是否)
                        fc.BoolValue = (bool)itemValue;
                    else
                        fc.Value1 = funcs.ObjectToString(itemValue);
                    filter.Filters.Add(fc);
                }
                // The query's operators are appended after any the filter already had, in the same
                // order as the conditions.
                filter.LogicOperators.AddRange(rq.LogicOperators);
            }
            return DAL.ObjItem.getObjItems(filter, new SortSetting(SortAccording.指定字段, rq.SortField, rq.SortDirection));
        }

        /// <summary>
        /// 根据字段标签获取值
        /// </summary>
        /// <param name="objItem"></param>
        /// <param name="fieldTag"></param>
        /// <returns></returns>
        private static string getValueByField(ObjItem objItem, string fieldTag)
        {
            // Renders one field of objItem from a template tag, and returns null when the template
            // has no field of that name, which callers use to keep or blank the placeholder. A
            // leading underscore asks for images at full size and for double-valued numbers
            // through NumTool.ConvertSum, masked when unreadable; other tags, and underscore tags
            // of other types, go through makeValueHtml, which does its own read check. TrimStart
            // removes every leading underscore, so _f and __f name the same field.
            string fieldName = fieldTag.TrimStart(new char[] { '_' });
            Field field = DAL.Field.getField(objItem.TempletId, fieldName);
            if (field != null)
            {
                object fieldValue;
                if (field.DataType == DataType.属性)
                {
                    fieldValue = DAL.ObjItem.getAttrValue(objItem, (BaseAttribute)field.Argument);
                }
                else
                {
                    fieldValue = objItem.Data[field];
                }

                // Images and any field whose DAL.Field.getDbtype is Double qualify for the
                // underscore forms.
                if (field.DataType == DataType.图片 || (DAL.Field.getDbtype(field) == DbType.Double))
                {
                    if (fieldTag.StartsWith("_"))
                    {
                        if (!DAL.Power.IsReadableField(field))
                        {
                            return "<span class='gray'>******</span>";
                        }
                        else if (field.DataType == DataType.图片)
                        {
                            return getOriPhotoHtml((string)fieldValue);
                        }
                        else
                        {
                            return getNumberUpperCase(fieldValue, field.NumberFormat);
                        }
                    }
                }

                return makeValueHtml(field, objItem.ID, fieldValue);
            }
            return null;
        }

        public static string getNumberUpperCase(object value, NumberFormat format)
        {
            // Only boxed doubles are converted; any other value, null included, yields an empty
            // span.
            if (value is double)
            {
                return "<span>" + NumTool.ConvertSum((double)value, format) + "</span>";
            }
            return "<span></span>";
        }

        /// <summary>
        /// Builds a full-size img tag for each name#file entry; empty entries and entries without
        /// exactly one '#' are skipped.
        /// </summary>
        public static string getOriPhotoHtml(string strFiles)
        {
            StringBuilder sbImg = new StringBuilder("<span>");
            if (!string.IsNullOrEmpty(strFiles))
            {
                string[] imgInfos = strFiles.Split(new char[] { '|' });
                foreach (string imgInfo in imgInfos)
                {
                    if (!string.IsNullOrEmpty(imgInfo))
                    {
                        string[] arrs = imgInfo.Split(new char[] { '#' });
                        if (arrs.Length == 2)
                        {
                            // sbImg already holds the opening span, so this test is always true
                            // and every image, the first included, is preceded by &nbsp;.
                            if (sbImg.Length > 0)
                                sbImg.Append("&nbsp;");
                            sbImg.Append("<img src='UploadPicts/" + Vars.DatabaseType + "/" + HttpUtility.HtmlEncode(arrs[1]) + "' alt='" + HttpUtility.HtmlEncode(arrs[0]) + "' />");
                        }
                    }
                }
            }
            sbImg.Append("</span>");
            return sbImg.ToString();
        }
        #endregion

        #region 特殊文本校验
        /// <summary>
        /// Display names equal the enum names; an undefined value throws.
        /// </summary>
        public static string getSpecialText(SpecialText specialText)
        {
            switch (specialText)
            {
                case SpecialText.电子邮箱:
                    return "电子邮箱";
                case SpecialText.手机号码:
                    return "手机号码";
                case SpecialText.QQ号码:
                    return "QQ号码";
                case SpecialText.MSN号码:
                    return "MSN号码";
                default:
                    throw new Exception("意外的SpecialText枚举值！");
            }
        }
        #endregion

        /// <summary>
        /// The message is mailed only when error mail is enabled and the configured account differs
        /// from MailTask.DeveloperSmtp's address. It goes to the configured account's own address,
        /// with the organisation and system names in the subject and as the sender.
        /// </summary>
        public static void ErrorNotify(string msg)
        {
            if (Vars.EmailNotifyOnError && Vars.SmtpInfo.Email != MailTask.DeveloperSmtp.Email)
            {
                AsynSendMail(Vars.SmtpInfo.Email, msg, Vars.OrgName + Vars.SysName + "错误通知", Vars.OrgName + Vars.SysName, true);
            }
        }
        /// <summary>
        /// Sends on a background thread of below-normal priority so the request does not wait. Only
        /// failures while creating or starting the thread are logged here, not failures inside
        /// MailTask.AsynSendMail.
        /// </summary>
        public static void AsynSendMail(string toAddrs, string content, string subject, string sender, bool tryDeveloperSmtpOnError)
        {
            try
            {
                MailTask mailTask = new MailTask(toAddrs, content, subject, sender, null, true, tryDeveloperSmtpOnError);
                System.Threading.Thread thrd = new System.Threading.Thread(new System.Threading.ThreadStart(mailTask.AsynSendMail));
                thrd.IsBackground = true;
                thrd.Priority = System.Threading.ThreadPriority.BelowNormal;
                thrd.Start();
            }
            catch (Exception ex)
            {
                funcs.ErrorLog(DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " " + sender + " 邮件发送失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Adds one item per BaseAttribute, with text from DAL.Field.getBaseAttrName and the enum
        /// name as value, optionally leaving out SecLevel; existing items are kept.
        /// </summary>
        public static void AppendAttrItems(ListControl ddl, bool excludeSecLevel)
        {
            foreach (string attrName in Enum.GetNames(typeof(BaseAttribute)))
            {
                BaseAttribute attr = (BaseAttribute)Enum.Parse(typeof(BaseAttribute), attrName);
                if (!excludeSecLevel || attr != BaseAttribute.SecLevel)
                    ddl.Items.Add(new ListItem(DAL.Field.getBaseAttrName(attr), attrName));
            }
        }

        #region 类
        /// <summary>
        /// Mutable holder of the name of the related query being expanded, shared by the helper
        /// objects of one iteration.
        /// </summary>
        private sealed class QueryRef
        {
            public string refName;
        }

        private sealed class QueryRows
        {
            public List<ObjItem> subObjs;
            public QueryRef queryRef;
            public DetailContext context;

            public string GetFirstValue(Match m)
            {
                // Callers ensure that subObjs is non-empty; a field that is not found yields empty
                // text.
                return comm.getValueByField(subObjs[0], m.Groups["fieldName"].Value) ?? "";
            }
        }

        private sealed class QueryRow
        {
            public int index;
            public QueryRows rows;
            public QueryRef queryRef;
            public DetailContext context;

            public string GetRowValue(Match m)
            {
                // Placeholders of other queries in a repeated row are cleared, since this copy
                // belongs to queryRef alone; index selects the item for the copy being built.
                if (m.Groups["varname"].Value == queryRef.refName)
                    return comm.getValueByField(rows.subObjs[index], m.Groups["fieldName"].Value) ?? "";
                else
                    return "";
            }

            public string GetOrderNumber(Match m)
            {
                // Numbers rows from 1 using the index of the copy being built.
                return (index + 1).ToString();
            }
        }

        private sealed class QueryValues
        {
            public QueryRef queryRef;
            public DetailContext context;
            public List<ObjItem> subObjs;

            public string GetValues(Match m)
            {
                string fieldTag = m.Groups["fieldName"].Value;
                string wrapper = m.Value;
                // A .R tag lists every item's value after resetting the shared muliRow buffer,
                // with 、 after text and &nbsp; after images. Items whose rendered value is an
                // empty string are skipped, a missing field leaves the whole tag untouched, and
                // only trailing 、 is trimmed, so values a and b give a、b.
                if (wrapper.EndsWith(".R", StringComparison.OrdinalIgnoreCase))
                {
                    context.muliRow = new StringBuilder();
                    foreach (ObjItem subObj in subObjs)
                    {
                        string val = getValueByField(subObj, fieldTag);
                        if (val == null)
                            return m.Value;
                        if (val == "")
                            continue;

                        context.muliRow.Append(val);
                        context.muliRow.Append(val.StartsWith("<img") ? "&nbsp;" : "、");
                    }
                    return context.muliRow.ToString().TrimEnd(new char[] { '、' });
                }
                else
                {
                    // Without .R only the first item is shown; callers reach this only with at
                    // least one item.
                    return comm.getValueByField(subObjs[0], fieldTag) ?? m.Value;
                }
            }
        }

        private sealed class DetailContext
        {
            public StringBuilder muliRow;
            public ObjItem objItem;

            public string GetFieldValue(Match m)
            {
                // Unknown field names leave the [name] text as written.
                return comm.getValueByField(objItem, m.Groups["fieldName"].Value) ?? m.Value;
            }
            #region 系统变量
            public string GetVariableValue(Match m)
            {
                // Names of the Variable enum are resolved by DAL.ObjItem.getVariableValue, and the
                // rest are record and session values. Matching here is case-sensitive although the
                // regex is not, so $tid$ stays as written. CurrentTime uses the current culture's
                // short general date and time format.
                string varName = m.Value.Trim('$');
                if (Enum.IsDefined(typeof(Variable), varName))
                {
                    return DAL.ObjItem.getVariableValue((Variable)Enum.Parse(typeof(Variable), varName));
                }
                switch (varName)
                {
                    case "TID":
                        return objItem.TempletId.ToString();
                    case "ID":
                        return objItem.ID.ToString();
                    case "BuildBy":
                        return objItem.Builder;
                    case "ModifiedAt":
                        return BLL.Comm.getDateTimeString(objItem.LastModified, DateTimeType.YMD_HMS);
                    case "ModifiedBy":
                        return objItem.LastMender;
                    case "SecLevel":
                        return objItem.SecLevel.ToString();
                    case "CurrentUser":
                        return funcs.getCurrentUserName();
                    case "CurrentTime":
                        return DateTime.Now.ToString("g");
                    default:
                        return m.Value;
                }
            }
            #endregion
        }
        #endregion
    }
}
