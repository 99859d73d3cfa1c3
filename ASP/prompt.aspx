<%@ Page Language="C#" ValidateRequest="false" %>
<%-- 提示页：显示Global等传来的消息（消息中可含链接），type为PromptType --%>
<!DOCTYPE html>
<html>
<head>
  <meta charset="utf-8" />
  <title><%= HttpUtility.HtmlEncode(ims.web.comm.Vars.OrgName + ims.web.comm.Vars.SysName) %></title>
</head>
<body>
  <h3><%= Request.QueryString["type"] == "Failure" ? "操作失败" : "提示" %></h3>
  <div class="prompt" style="text-align:center;margin:3em;font-size:10.5pt">
    <%= (Request.QueryString["msg"] ?? "").Replace("\n", "<br />") %>
  </div>
</body>
</html>
