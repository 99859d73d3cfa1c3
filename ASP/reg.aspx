<%@ Page Language="C#" %>
<%@ Import Namespace="ims.Model" %>
<%@ Import Namespace="ims.web" %>
<%-- 注册页：用户名、密码、邮箱，启用时填写真实姓名（存为用户的Comment）；注册成功即登录 --%>
<script runat="server">
    string msg = "";

    void Page_Load(object sender, EventArgs e)
    {
        if (Request.HttpMethod != "POST")
            return;
        string realName = (Request.Form["realname"] ?? "").Trim();
        if (comm.UserFieldRequired(UserFields.RealName) && realName == "")
        {
            msg = "请填写真实姓名！";
            return;
        }
        MembershipCreateStatus status;
        MembershipUser user = Membership.CreateUser(Request.Form["user"] ?? "", Request.Form["password"] ?? "", Request.Form["email"], null, null, true, out status);
        if (status != MembershipCreateStatus.Success)
        {
            msg = "注册失败：" + status;
            return;
        }
        if (comm.EnRealName)
        {
            user.Comment = realName;
            Membership.UpdateUser(user);
        }
        FormsAuthentication.SetAuthCookie(user.UserName, false);
        Response.Redirect("login.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title>注册 - <%= HttpUtility.HtmlEncode(comm.Vars.OrgName + comm.Vars.SysName) %></title>
</head>
<body>
  <h3>用户注册</h3>
  <p style="color:#f00"><%= msg %></p>
  <form method="post">
    用户名：<input name="user" /><br />
    密码：<input name="password" type="password" /><br />
    电子邮箱：<input name="email" /><br />
    <% if (comm.EnRealName) { %>真实姓名：<input name="realname" /><%= comm.UserFieldRequired(UserFields.RealName) ? "*" : "" %><br /><% } %>
    <input type="submit" value="注册" />
  </form>
</body>
</html>
