/*
 * Central database access. Configuration is read once into static fields, and connections are
 * opened through the ADO.NET provider factory named by the ims connection string. SQL runs with
 * positional parameters @p0, @p1…. The first Open in the process runs the embedded schema.sql
 * script, guarded by a lock and a flag, before any query is served. Other DAL classes quote names
 * with Quote and decode JSON columns with FromJson.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Web.Script.Serialization;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    public static class Comm
    {
        /// <summary>
        /// 全局环境变量，取自web.config的appSettings，只读取一次
        /// </summary>
        public static readonly EnvironmentVars Vars = LoadVars();

        /// <summary>
        /// Static initializers run in textual order, so Vars is loaded before this field is set;
        /// LoadVars reads only ConfigurationManager and does not need it.
        /// </summary>
        private static readonly ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings["ims"];

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// Becomes true after the schema script has run once; it is read and written only under
        /// schemaLock, so concurrent first requests run the script once.
        /// </summary>
        private static bool schemaCreated;
        private static readonly object schemaLock = new object();

        private static EnvironmentVars LoadVars()
        {
            var settings = ConfigurationManager.AppSettings;
            EnvironmentVars vars = new EnvironmentVars();
            vars.OrgName = settings["OrgName"] ?? "";
            vars.SysName = settings["SysName"] ?? "";
            vars.DatabaseType = settings["DatabaseType"] ?? "";
            // Boolean settings are true only for the exact lower-case text "true"; a missing key
            // gives false.
            vars.ShowAlbumInTable = settings["ShowAlbumInTable"] == "true";
            vars.AllowPopHelp = settings["AllowPopHelp"] == "true";
            vars.EmailNotifyOnError = settings["EmailNotifyOnError"] == "true";
            vars.SmtpInfo = new SmtpInfo(settings["SmtpInfo"]);
            // 格式：RealName:true,...，值为真表示必填
            vars.EnabledUserFields = new Dictionary<UserFields, bool>();
            // "RealName:true" enables RealName as required, while an entry without ":true" is
            // enabled but optional. A name not in UserFields makes Enum.Parse throw, which fails
            // the type's static initialization.
            foreach (string item in (settings["EnabledUserFields"] ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = item.Split(':');
                vars.EnabledUserFields[(UserFields)Enum.Parse(typeof(UserFields), pair[0].Trim())] = pair.Length > 1 && pair[1].Trim() == "true";
            }
            return vars;
        }

        /// <summary>
        /// 打开站点数据库（连接字符串ims），首次使用时创建表结构
        /// </summary>
        public static DbConnection Open()
        {
            DbConnection conn = DbProviderFactories.GetFactory(connection.ProviderName).CreateConnection();
            conn.ConnectionString = connection.ConnectionString;
            conn.Open();
            // The script runs on the connection just opened. If it throws, the flag stays false
            // and the next Open tries again.
            lock (schemaLock)
            {
                if (!schemaCreated)
                {
                    // schema.sql must be embedded under exactly that resource name; its whole text
                    // is sent as one command.
                    using (StreamReader reader = new StreamReader(typeof(Comm).Assembly.GetManifestResourceStream("schema.sql")))
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = reader.ReadToEnd();
                        cmd.ExecuteNonQuery();
                    }
                    schemaCreated = true;
                }
            }
            return conn;
        }

        private static DbCommand CreateCommand(DbConnection conn, string sql, object[] args)
        {
            // Parameters are bound by position, so args[0] is @p0, args[1] is @p1 and so on; a
            // null argument becomes DBNull.Value, i.e. SQL NULL.
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = args[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>
        /// 查询，参数依次为@p0、@p1…
        /// </summary>
        public static DataTable Query(string sql, params object[] args)
        {
            // Each call opens and disposes its own connection; DataTable.Load copies all rows
            // before the reader closes, so the returned table stays usable.
            using (DbConnection conn = Open())
            using (DbCommand cmd = CreateCommand(conn, sql, args))
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                DataTable dt = new DataTable();
                dt.Load(reader);
                return dt;
            }
        }

        public static int Execute(string sql, params object[] args)
        {
            using (DbConnection conn = Open())
            using (DbCommand cmd = CreateCommand(conn, sql, args))
            {
                // Returns the affected row count reported by the provider.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 表名、列名加引号
        /// </summary>
        internal static string Quote(string name)
        {
            // Embedded double quotes are doubled, so a"b becomes "a""b".
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        internal static T FromJson<T>(object value)
        {
            // Null, DBNull and empty strings give default(T), which is null for the list and
            // object types used here; any other value must be a JSON string.
            return funcs.IsNullOrEmpty(value) ? default(T) : json.Deserialize<T>((string)value);
        }
    }
}
