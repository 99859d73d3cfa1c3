/*
 * Runs the site as a real server process and drives it over HTTP. SiteFixture, built once for
 * SiteTests, copies the site and the test page t.aspx into a temporary folder and points
 * web.config at the tests' seeded database. It then starts the start script and waits until a page
 * answers; Dispose stops the whole process group. Each Browser keeps its own cookies, so each one
 * is a separate visitor or member. Browsers don't follow redirects, so tests read Location headers
 * directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using ims.Model;
using Xunit;

namespace ims.Tests
{
    /// <summary>
    /// A copy of the site, with the test page and the seeded database, served by the README's start command.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        public const string Url = "http://127.0.0.1:18080/";
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "ims-site-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        public SiteFixture()
        {
            // Four levels above the test output folder is taken as the root that holds the ASP
            // site and start.sh.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string site = Path.Combine(root, "ASP");
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            // Only top-level files and bin are copied, each keeping its path relative to the site,
            // so ASP/bin/x.dll lands at Dir/bin/x.dll. The other site folders are left to the
            // start script.
            foreach (string file in Directory.GetFiles(site).Concat(Directory.GetFiles(Path.Combine(site, "bin"))))
                File.Copy(file, Path.Combine(Dir, file.Substring(site.Length + 1)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pages/t.aspx"), Path.Combine(Dir, "t.aspx"));
            // the site shares the tests' seeded database
            Web.Sql("SELECT 1");
            // Web.Sql above has already run Web's static constructor, so DataDirectory names the
            // seeded folder. Writing that path into the copied web.config makes the site use the
            // same database the tests query and change.
            string config = Path.Combine(Dir, "web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("|DataDirectory|", (string)AppDomain.CurrentDomain.GetData("DataDirectory")));

            // setsid starts the script in its own process group, so Dispose can signal the script
            // and everything it launched at once.
            ProcessStartInfo start = new ProcessStartInfo("setsid", "bash " + Path.Combine(root, "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["SITE_DIR"] = Dir;
            start.EnvironmentVariables["PORT"] = "18080";
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            server = Process.Start(start);
            // Tries up to 120 times at 500 ms, about a minute. Refused connections count as 503
            // through Get, and the constructor returns even if the site never answers.
            for (int i = 0; i < 120 && Get(new Browser(), "error.htm").StatusCode != HttpStatusCode.OK; i++)
                Thread.Sleep(500);
        }

        public static HttpResponseMessage Get(Browser browser, string path)
        {
            try
            {
                // Blocking on the task wraps connection failures in AggregateException. That
                // becomes a 503 reply so polling loops keep trying; other statuses come back
                // unchanged.
                return browser.Client.GetAsync(Url + path).Result;
            }
            catch (AggregateException)
            {
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
        }

        public void Dispose()
        {
            // The negative id sends TERM to the whole process group, then waits up to ten seconds
            // for the script to end.
            Process.Start("kill", "-TERM -- -" + server.Id).WaitForExit();
            server.WaitForExit(10000);
        }
    }

    /// <summary>
    /// A browser with its own cookies, following no redirects.
    /// </summary>
    public class Browser
    {
        readonly CookieContainer cookies = new CookieContainer();
        public readonly HttpClient Client;

        public Browser()
        {
            // Redirects are returned rather than followed, so callers can read the Location
            // header.
            Client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, AllowAutoRedirect = false });
        }

        public string Page(string query)
        {
            return SiteFixture.Get(this, "t.aspx?" + query).Content.ReadAsStringAsync().Result.Trim();
        }

        public string AnonymousId()
        {
            Cookie cookie = cookies.GetCookies(new Uri(SiteFixture.Url))[".ASPXANONYMOUS"];
            // The cookie value is treated as Base64 of UTF-16 text. The cookie exists only after
            // the site has issued it; otherwise cookie is null here.
            return System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(cookie.Value));
        }

        /// <summary>
        /// Posts the form; returns where the page redirects to, else the page.
        /// </summary>
        public string Post(string page, string form)
        {
            HttpResponseMessage response = Client.PostAsync(SiteFixture.Url + page, new StringContent(form, null, "application/x-www-form-urlencoded")).Result;
            return response.Headers.Location?.OriginalString ?? response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Becomes the member through reg.aspx, or signs in as that member through login.aspx.
        /// </summary>
        public void SignIn(string user, bool register = false)
        {
            // Both pages get the same fields and the fixed password.
            Post(register ? "reg.aspx" : "login.aspx", "user=" + user + "&password=secret&realname=R&email=" + user + "@x.cn");
        }

        public string Location(string path)
        {
            // Expects a redirect and throws without a Location header. Decoding turns escapes such
            // as %0a back into characters.
            return WebUtility.UrlDecode(SiteFixture.Get(this, path).Headers.Location.OriginalString);
        }
    }

    /// <summary>
    /// xUnit builds one SiteFixture for all these tests, so they share one running site and one
    /// database, and rows from earlier tests stay visible.
    /// </summary>
    public class SiteTests : IClassFixture<SiteFixture>
    {
        readonly SiteFixture site;

        public SiteTests(SiteFixture site)
        {
            this.site = site;
        }

        string Text(string file) { return File.ReadAllText(Path.Combine(site.Dir, file)); }

        [Fact]
        public void StartCreatesTheSiteFolders()
        {
            // SiteFixture copies none of these folders, so their presence shows that the start
            // script made them.
            foreach (string dir in new[] { "Temp", "Thumbs", "UserFiles", "UploadFiles", "UploadPicts", "InfoAttach", "Templets", "App_Data/Temp" })
                Assert.True(Directory.Exists(Path.Combine(site.Dir, dir)), dir);
        }

        [Fact]
        public void AnErrorIsLoggedAndShownOnThePromptPage()
        {
            Browser browser = new Browser();
            string location = browser.Location("nosuch.aspx");
            Assert.StartsWith("/prompt.aspx?type=Failure&msg=The file '/nosuch.aspx' does not exist.\n<a href='ErrorLog.txt'", location);
            // Substring drops the leading slash because Url already ends with one. The newline and
            // apostrophe, decoded by Location, are escaped again so the request reaches
            // prompt.aspx intact.
            string prompt = SiteFixture.Get(browser, location.Substring(1).Replace("\n", "%0a").Replace("'", "%27")).Content.ReadAsStringAsync().Result;
            Assert.Contains("does not exist.<br /><a href='ErrorLog.txt' target='_blank'>点击查看错误日志</a>", prompt);
            Assert.Contains("页面: /nosuch.aspx", Text("ErrorLog.txt"));

            // A post with an invalid view state must be redirected to /error.htm.
            Assert.Equal("/error.htm", browser.Post("prompt.aspx?msg=x", "__VIEWSTATE=bad"));
            Assert.Equal(HttpStatusCode.OK, SiteFixture.Get(browser, "error.htm").StatusCode);
        }

        [Fact]
        public void TheSiteStartsAgainAfterItEnds()
        {
            SiteFixture.Get(new Browser(), "prompt.aspx?msg=x"); // a page that touches comm, which records AppUrl
            Directory.Delete(Path.Combine(site.Dir, "Temp"));
            // Touching web.config makes ASP.NET unload the application and start it again; Temp
            // reappearing shows that startup recreates it.
            File.SetLastWriteTime(Path.Combine(site.Dir, "web.config"), DateTime.Now);
            for (int i = 0; i < 120 && !Directory.Exists(Path.Combine(site.Dir, "Temp")); i++)
                Thread.Sleep(500);
            Assert.True(Directory.Exists(Path.Combine(site.Dir, "Temp")));
            // the request that arrives while the old application unloads may fail; the site then answers again
            for (int i = 0; i < 60 && SiteFixture.Get(new Browser(), "error.htm").StatusCode != HttpStatusCode.OK; i++)
                Thread.Sleep(500);
            Assert.Equal(HttpStatusCode.OK, SiteFixture.Get(new Browser(), "prompt.aspx").StatusCode);
        }

        [Fact]
        public void UploadedFilesAreNotServedDirectly()
        {
            Directory.CreateDirectory(Path.Combine(site.Dir, "UserFiles/a"));
            foreach (string file in new[] { "UploadFiles/a.doc", "UserFiles/a/b.txt", "UploadPicts/p.jpg" })
                File.WriteAllText(Path.Combine(site.Dir, file), "SECRET");
            // UploadFiles, and files nested inside UserFiles, must be refused with a message and a
            // sign-in link, while UploadPicts below is served as is.
            foreach (string file in new[] { "UploadFiles/a.doc", "UserFiles/a/b.txt" })
            {
                string body = SiteFixture.Get(new Browser(), file).Content.ReadAsStringAsync().Result;
                Assert.Contains("不允许直接下载该文件！", body);
                Assert.Contains("<a href='/login.aspx'", body);
                Assert.DoesNotContain("SECRET", body);
            }
            Assert.Equal("SECRET", SiteFixture.Get(new Browser(), "UploadPicts/p.jpg").Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void VisitorsRegisterAndSignInWithTheirPasswordOnly()
        {
            Browser visitor = new Browser();
            // Without realname the form is refused on the same page. With it the visitor is
            // redirected to login.aspx, and the empty login post shows they are already signed in.
            Assert.Contains("请填写真实姓名！", visitor.Post("reg.aspx", "user=reader&password=secret&email=r@x.cn"));
            Assert.Equal("/login.aspx", visitor.Post("reg.aspx", "user=reader&password=secret&email=r@x.cn&realname=Reader"));
            Assert.Contains("当前用户：reader", visitor.Post("login.aspx", ""));
            // Registering the same name again reports the membership error; the real name is
            // stored in Users.Comment.
            Assert.Contains("注册失败：DuplicateUserName", new Browser().Post("reg.aspx", "user=reader&password=x&email=s@x.cn&realname=R"));
            Assert.Equal("Reader", DAL.Comm.Query("SELECT Comment FROM Users WHERE Username = 'reader'").Rows[0][0]);

            Browser member = new Browser();
            Assert.Contains("用户名或密码错误！", member.Post("login.aspx", "user=reader&password=wrong"));
            Assert.StartsWith("user=;", member.Page(""));
            Assert.Equal("/t.aspx", member.Post("login.aspx?ReturnUrl=%2ft.aspx", "user=reader&password=secret"));
            Assert.StartsWith("user=reader;", member.Page(""));
        }

        [Fact]
        public void SignInMergesTheVisitorsProfile()
        {
            Browser member = new Browser();
            member.SignIn("merge1", true);
            member.Page("do=fill&fav=1.1:m1&cut=y.aspx&cart=CNY:1.2x3");

            Browser visitor = new Browser();
            visitor.Page("do=fill&fav=1.1:a1,2.5:a2&cut=y.aspx,x.aspx&cart=CNY:1.2x2,1.3x1");
            string anonymousId = visitor.AnonymousId();
            visitor.SignIn("merge1");
            // Merge rules, traced. A favourite both profiles hold keeps the member's note (1.1:m1
            // over 1.1:a1), and new keys are added (2.5:a2). Shortcuts are united without repeats.
            // Counts for the same cart item add up: 1.2x3 plus 1.2x2 gives 1.2x5.
            const string merged = "user=merge1;fav=1.1:m1,2.5:a2;cut=y.aspx,x.aspx;cart=CNY:1.2x5,1.3x1";
            Assert.Equal(merged, visitor.Page(""));
            // later requests, the next anonymous ID's empty migration included, read the merge from the store
            Assert.Equal(merged, visitor.Page(""));
            Assert.Equal(merged, visitor.Page(""));
            Assert.Equal(merged, member.Page(""));
            Assert.Equal(0, DAL.Comm.Query("SELECT * FROM Profiles WHERE UserName = @p0", anonymousId).Rows.Count);

            Browser other = new Browser();
            other.Page("do=fill&fav=3.3:o&cart=USD:1.2x2");
            other.SignIn("merge2", true);
            // A newly registered member has no stored profile, so the visitor's profile is taken
            // over whole, the USD cart included.
            Assert.Equal("user=merge2;fav=3.3:o;cut=;cart=USD:1.2x2", other.Page(""));

            Browser stranger = new Browser();
            stranger.Page("do=fill&cart=USD:1.2x2");
            stranger.SignIn("merge1");
            // A USD cart cannot join the member's CNY cart. The member's profile stays unchanged
            // and the mismatch is logged.
            Assert.Equal(merged, stranger.Page(""));
            Assert.Contains("系统中存在价格单位不一致的商品", Text("ErrorLog.txt"));

            Browser empty = new Browser();
            empty.Page("");
            empty.SignIn("merge3", true);
            Assert.Equal("user=merge3;fav=;cut=;cart=:", empty.Page(""));
        }

        [Fact]
        public void ShortcutsAndPopHelpGoThroughTheProfile()
        {
            Browser user = new Browser();
            user.SignIn("helped", true);
            user.Page("do=shortcut&url=a.aspx");
            // Adding the same shortcut twice keeps one entry, and that entry persists in the
            // profile.
            Assert.Equal("user=helped;fav=;cut=a.aspx;cart=:", user.Page("do=shortcut&url=a.aspx"));
            Assert.Equal("user=helped;fav=;cut=a.aspx;cart=:", user.Page(""));

            Assert.StartsWith("allow=False;script=False;", user.Page("do=pophelp&subject=s2"));
            // This row is written straight into the database the site reads; a fresh sign-in
            // follows before the checks.
            Web.Sql("INSERT INTO UserPowers (UserName, AllowPopHelper) VALUES ('helped', 1)");
            Browser again = new Browser();
            again.SignIn("helped");
            again.Page("do=hide&subject=s1");
            Assert.StartsWith("allow=False;script=False;", again.Page("do=pophelp&subject=s1"));
            Assert.StartsWith("allow=True;script=True;", again.Page("do=pophelp&subject=s2"));
        }

        [Fact]
        public void ToShowDataKeepsTheRecordsAndRedirectsToTheirView()
        {
            Browser browser = new Browser();
            // Kept entries read as templet ID dot record ID. Directory 1 keeps both books, 1.1 and
            // 1.2.
            Assert.Equal("detail.aspx", browser.Location("t.aspx?do=show&way=OpenDir&arg=1").TrimStart('/'));
            Assert.Equal("1.1,1.2", browser.Page("do=kept"));
            Assert.Equal("/dir.aspx?id=1", browser.Location("t.aspx?do=show&way=OpenFilter&arg=1"));
            Assert.StartsWith("/viewData.aspx?timestamp=", browser.Location("t.aspx?do=show&way=OpenFilter&author=李四"));
            Assert.Equal("2.2", browser.Page("do=kept"));
            Assert.Equal("/advSearch.aspx?tid=2&mode=applyFilter&FilterName=全部", browser.Location("t.aspx?do=show&way=OpenDefFilter"));
            // The name search matches book 1 and authors 1 and 3, giving 1.1,2.1,2.3. A search
            // that matches only book 2 leads to detail.aspx instead.
            Assert.Equal("/viewObj.aspx", browser.Location("t.aspx?do=show&way=Search&arg=张三"));
            Assert.Equal("1.1,2.1,2.3", browser.Page("do=kept"));
            Assert.Equal("/detail.aspx", browser.Location("t.aspx?do=show&way=Search&arg=Java"));
            Assert.Equal("/overview.aspx", browser.Location("t.aspx?do=show&way=BuildChart"));
        }

        [Fact]
        public void DownloadsSendTheObjectOrTheFile()
        {
            Browser browser = new Browser();
            HttpResponseMessage response = SiteFixture.Get(browser, "t.aspx?do=download&url=a.aspx&name=" + Uri.EscapeDataString("报表?1.dat"));
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            // The question mark in the name becomes _x003F_, and the whole name is URL-encoded in
            // Content-Disposition.
            Assert.Equal(System.Web.HttpUtility.UrlEncode("报表_x003F_1.dat"), response.Content.Headers.ContentDisposition.FileName);
            // The body is a Shortcut serialized by BinaryFormatter; the comparison relies on
            // Shortcut's equality.
            Assert.Equal(new Shortcut("t", "a.aspx"), new BinaryFormatter().Deserialize(response.Content.ReadAsStreamAsync().Result));

            File.WriteAllText(Path.Combine(site.Dir, "Temp/b.txt"), "文件内容");
            Assert.Equal("文件内容", SiteFixture.Get(browser, "t.aspx?do=file&path=Temp/b.txt").Content.ReadAsStringAsync().Result);
            Assert.Contains("文件不存在!", browser.Location("t.aspx?do=file&path=Temp/none.txt"));
        }
    }
}
