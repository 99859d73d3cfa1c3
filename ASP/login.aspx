<%@ Page Language="C#" %>
<%-- 登录页：用户名与密码，成功后转到ReturnUrl，没有时回到本页显示当前用户 --%>
<script runat="server">
    string msg = "";

    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST")
            return;
        string user = Request.Form["user"], password = Request.Form["password"];
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            msg = "请输入用户名和密码！";
        else if (!Membership.ValidateUser(user, password))
            msg = "用户名或密码错误！";
        else
        {
            FormsAuthentication.SetAuthCookie(user, false);
            Response.Redirect(Request.QueryString["ReturnUrl"] ?? "login.aspx");
        }
    }
</script>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title>登录 - <%= HttpUtility.HtmlEncode(ims.web.comm.Vars.OrgName + ims.web.comm.Vars.SysName) %></title>
</head>
<body>
  <h3>用户登录</h3>
  <% if (User.Identity.IsAuthenticated) { %><p>当前用户：<%= HttpUtility.HtmlEncode(User.Identity.Name) %></p><% } %>
  <p style="color:#f00"><%= msg %></p>
  <form method="post">
    用户名：<input name="user" /><br />
    密码：<input name="password" type="password" /><br />
    <input type="submit" value="登录" /> <a href="reg.aspx">注册</a>
  </form>
</body>
</html>
