/*
 * Sets up what every test shares. On first use, Web's static constructor creates a fresh temporary
 * data folder, points DataDirectory at it, loads settings and seeds two templets with their
 * fields, tables and rows. Sql runs statements on that database, and Context builds a request with
 * a session and a user. The seeding therefore runs once per process, for in-process and site tests
 * alike. Parallel test runs are turned off for the assembly because HttpContext.Current, the
 * database and the SMTP ports are shared.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ims.Tests
{
    /// <summary>
    /// A request as the site would make it, on a temporary database seeded once with two templets.
    /// </summary>
    static class Web
    {
        static Web()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ims-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Set before the class constructors and the first query, so anything reading
            // DataDirectory afterwards gets this folder, including SiteFixture's web.config
            // rewrite.
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            // settings are read once, before a request exists (outside a site Mono reads them from App.config only then)
            RuntimeHelpers.RunClassConstructor(typeof(ims.Common.MailTask).TypeHandle);
            RuntimeHelpers.RunClassConstructor(typeof(DAL.Comm).TypeHandle);
            // Templets, Fields, Dirs, UserPowers and HiddenFields must already exist, since only
            // t_book and t_author are created here. Other tests assert on these rows. Templet 1
            // defaults to DetailList and templet 2 to ViewData. Field 4 links books to authors by
            // AuthorName, two authors share one name, and the first book title holds a line break.
            Sql(@"INSERT INTO Templets (ID, Name, TableName, DefaultView, Querys) VALUES
                (1, '图书', 't_book', 'DetailList', '[{""RefName"":""$D1"",""TempletTable"":""t_author"",""DynConditions"":[{""SourceField"":""AuthorName"",""TargetField"":""AuthorName"",""Operator"":""等于""}],""LogicOperators"":[],""SortField"":""AuthorHome"",""SortDirection"":0}]'),
                (2, '作者', 't_author', 'ViewData', NULL);
              INSERT INTO Fields (ID, TempletId, Name, FieldName, DataType, Argument, NumberFormat, InnerLink) VALUES
                (1, 1, '书名', 'BookTitle', '文本', NULL, NULL, NULL),
                (2, 1, '价格', 'BookPrice', '数字', NULL, '{""DecimalPlaces"":2,""Grouping"":true}', NULL),
                (3, 1, '出版日期', 'PublishedAt', '日期时间', NULL, NULL, NULL),
                (4, 1, '作者', 'AuthorName', '单选列表', NULL, NULL, '{""TempletTable"":""t_author"",""DynConditions"":[{""SourceField"":""AuthorName"",""Operator"":""等于""}]}'),
                (5, 1, '库存', 'InStockFlag', '是否', NULL, NULL, NULL),
                (6, 1, '邮箱', 'ContactMail', '特殊文本', '电子邮箱', NULL, NULL),
                (7, 1, '备注', 'SecretNote', '文本', NULL, NULL, NULL),
                (8, 1, '籍贯', 'AuthorCity', '查询', '10', NULL, NULL),
                (9, 2, '姓名', 'AuthorName', '文本', NULL, NULL, NULL),
                (10, 2, '居住地', 'AuthorHome', '文本', NULL, NULL, NULL), (11, 1, '照片', 'PhotoSet', '图片', NULL, NULL, NULL);
              CREATE TABLE t_book (ID INTEGER PRIMARY KEY, Builder TEXT, LastMender TEXT, Modified TEXT, SecLevel INTEGER,
                BookTitle TEXT, BookPrice REAL, PublishedAt TEXT, AuthorName TEXT, InStockFlag INTEGER, ContactMail TEXT, SecretNote TEXT, AuthorCity TEXT, PhotoSet TEXT);
              INSERT INTO t_book VALUES (1, 'admin', 'editor', '2024-05-06 07:08:09', 2, 'C#入门
  第二版', 1234.5, '2020-01-02 00:00:00', '张三', 1, 'a@b.cn', '秘密', '北京', 'p#p.jpg'),
                (2, 'editor', 'editor', '2024-05-07 00:00:00', 1, 'Java', 99, NULL, '王五', 0, NULL, NULL, NULL, NULL);
              CREATE TABLE t_author (ID INTEGER PRIMARY KEY, Builder TEXT, LastMender TEXT, Modified TEXT, SecLevel INTEGER, AuthorName TEXT, AuthorHome TEXT);
              INSERT INTO t_author VALUES (1, 'admin', 'admin', '2024-01-01 00:00:00', 1, '张三', '北京'),
                (2, 'admin', 'admin', '2024-01-01 00:00:00', 1, '李四', '上海'), (3, 'admin', 'admin', '2024-01-01 00:00:00', 1, '张三', '天津');
              INSERT INTO Dirs (ID, DirName) VALUES (1, '资料');
              INSERT INTO UserPowers VALUES ('editor', 1, 1, 1);
              INSERT INTO HiddenFields VALUES ('alice', 7);");
        }

        /// <summary>
        /// Returns whatever DAL.Comm.Execute returns, with args passed through as its parameters.
        /// </summary>
        public static int Sql(string sql, params object[] args)
        {
            return DAL.Comm.Execute(sql, args);
        }

        /// <summary>
        /// A fresh request for the page, with a session, by the given user ("" is a visitor).
        /// </summary>
        public static HttpContext Context(string page = "viewData.aspx", string user = "")
        {
            HttpContext context = new HttpContext(new HttpRequest(page, "http://127.0.0.1/" + page, ""), new HttpResponse(new StringWriter()));
            // The session is in-process with a 20-minute timeout, marked new, cookie-based and
            // writable.
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // A GenericIdentity with an empty name is not authenticated, which is how a visitor is
            // represented.
            context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            HttpContext.Current = context;
            // Cached powers are dropped so that rights loaded for an earlier test's user don't
            // carry over.
            DAL.Power.ClearPowerCache();
            return context;
        }
    }
}
