<%@ Page Language="C#" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="ims.Model" %>
<%-- Test page: sets the visitor's profile and calls comm's profile jobs, then prints the profile. --%>
<script runat="server">
    ims.web.ProfileCommon P { get { return (ims.web.ProfileCommon)Context.Profile; } }

    void Page_Load(object sender, EventArgs e)
    {
        switch (Request["do"])
        {
            case "fill": // fav=1.1:title,2.5:title  cut=url,url  cart=unit:tid.ridxamount,...
                var fav = new Dictionary<ObjIndex, string>();
                foreach (string f in (Request["fav"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    fav[new ObjIndex(int.Parse(f.Split('.')[0]), int.Parse(f.Split('.', ':')[1]))] = f.Split(':')[1];
                P.Favorites = fav;
                if (Request["cut"] != null)
                    P.MyShortcuts = Request["cut"].Split(',').Select(url => new Shortcut("t", url)).ToList();
                if (Request["cart"] != null)
                {
                    var cart = new Cart { PriceUnit = Request["cart"].Split(':')[0] };
                    foreach (string g in Request["cart"].Split(':')[1].Split(','))
                        cart.Goods.Add(new OrderItem { Tid = int.Parse(g.Split('.')[0]), Rid = int.Parse(g.Split('.', 'x')[1]), Amount = int.Parse(g.Split('x')[1]) });
                    P.ShoppingCart = cart;
                }
                break;
            case "shortcut":
                ims.web.comm.AddShortcut(new Shortcut("t", Request["url"]));
                break;
            case "hide":
                P.PopHelper = new PopHelper { HiddenSubjects = new List<string> { Request["subject"] } };
                break;
            case "show": // toShowData with way, arg (a templet or dir ID, or the keyword) and author (a filter on 作者)
                var way = (GettingDataWay)Enum.Parse(typeof(GettingDataWay), Request["way"]);
                var setting = new getData_setting { Way = way, Argument = way == GettingDataWay.Search ? (object)Request["arg"] : int.Parse(Request["arg"] ?? "1") };
                if (way == GettingDataWay.OpenDefFilter)
                    setting.Argument = new KeyValuePair<int, string>(2, "全部");
                if (Request["author"] != null)
                {
                    setting.Filters = new List<Filter> { new Filter { TempletID = 2 } };
                    setting.Filters[0].Filters.Add(new FilterCondition { FieldName = "AuthorName", Operator = CondOperator.等于, Value1 = Request["author"] });
                }
                ims.web.comm.toShowData(setting);
                break;
            case "kept":
                Response.Write(string.Join(",", ((List<ObjIndex>)Session["ObjIndexes"]).Select(i => i.TempletID + "." + i.RecordID)));
                return;
            case "download":
                ims.web.comm.ForDownload(new Shortcut("t", Request["url"]), Request["name"]);
                break;
            case "file":
                ims.web.comm.ToDownloadFile(Server.MapPath(Request["path"]));
                break;
            case "pophelp":
                ims.web.comm.ProcessPopHelp(Request["subject"]);
                Response.Write("allow=" + ims.web.comm.AllowShowPopHelp(Request["subject"]) + ";script=" + ClientScript.IsStartupScriptRegistered(typeof(Page), "ShowPopHelp") + ";");
                break;
        }
        Response.Write("user=" + User.Identity.Name + ";fav=" + string.Join(",", P.Favorites.Select(kv => kv.Key.TempletID + "." + kv.Key.RecordID + ":" + kv.Value))
            + ";cut=" + string.Join(",", P.MyShortcuts.Select(s => s.Url)) + ";cart=" + P.ShoppingCart.PriceUnit + ":" + string.Join(",", P.ShoppingCart.Goods.Select(g => g.Tid + "." + g.Rid + "x" + g.Amount)));
    }
</script>
