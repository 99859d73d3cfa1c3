/*
 * Describes how data is fetched for display, the application-wide settings, the mail account and
 * the current user's send and pop-up help rights. SmtpInfo parses one semicolon-separated setting
 * string. UserContext loads its flags from the UserPowers table in its constructor, so each new
 * instance costs a database query, and the web layer caches it in session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ims.Common;

namespace ims.Model
{
    /// <summary>
    /// 读取数据的方式及参数，保存在用户配置中
    /// </summary>
    [Serializable]
    public class getData_setting
    {
        public GettingDataWay Way { get; set; }
        /// <summary>
        /// Its type depends on Way: the web layer casts it to an int, or to a pair of an int and a
        /// filter name.
        /// </summary>
        public object Argument { get; set; }
        public List<Filter> Filters { get; set; }
    }

    /// <summary>
    /// 全局环境变量，取自web.config的appSettings
    /// </summary>
    public class EnvironmentVars
    {
        public string OrgName { get; set; }
        public string SysName { get; set; }
        public string DatabaseType { get; set; }
        /// <summary>启用的注册字段，值为真时必填</summary>
        public Dictionary<UserFields, bool> EnabledUserFields { get; set; }
        public bool ShowAlbumInTable { get; set; }
        public bool AllowPopHelp { get; set; }
        public bool EmailNotifyOnError { get; set; }
        public SmtpInfo SmtpInfo { get; set; }
    }

    /// <summary>
    /// 发信账户，设置的格式为：邮箱;服务器;端口;用户名;密码
    /// </summary>
    public class SmtpInfo
    {
        public string Email { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        public SmtpInfo(string setting)
        {
            // Split always yields at least one part, so Email is always set; missing trailing
            // parts fall back to empty strings and to port 25. For example, "mail;smtp" gives Host
            // smtp and Port 25, while a non-numeric port makes Convert.ToInt32 throw.
            string[] parts = (setting ?? "").Split(';');
            Email = parts[0];
            Host = parts.Length > 1 ? parts[1] : "";
            Port = parts.Length > 2 ? Convert.ToInt32(parts[2]) : 25;
            UserName = parts.Length > 3 ? parts[3] : "";
            Password = parts.Length > 4 ? parts[4] : "";
        }
    }

    /// <summary>
    /// 当前用户的权限信息，创建时从数据库读取
    /// </summary>
    [Serializable]
    public class UserContext
    {
        public RolePower RolePower { get; set; }
        public bool AllowPopHelper { get; set; }

        public UserContext()
        {
            RolePower = new RolePower { MailPower = new SendPower(), SmsPower = new SendPower() };
            DataTable dt = DAL.Comm.Query("SELECT AllowSendMail, AllowSendSms, AllowPopHelper FROM UserPowers WHERE UserName = @p0", funcs.getCurrentUserName());
            // With no row for the user, both send rights and AllowPopHelper stay false.
            if (dt.Rows.Count > 0)
            {
                RolePower.MailPower.AllowSend = Convert.ToBoolean(dt.Rows[0][0]);
                RolePower.SmsPower.AllowSend = Convert.ToBoolean(dt.Rows[0][1]);
                AllowPopHelper = Convert.ToBoolean(dt.Rows[0][2]);
            }
        }
    }

    [Serializable]
    public class RolePower
    {
        public SendPower MailPower { get; set; }
        public SendPower SmsPower { get; set; }
    }

    [Serializable]
    public class SendPower
    {
        public bool AllowSend { get; set; }
    }
}
