/*
 * Exercises the data layer and page helpers against stored fixture records: field values rendered
 * as HTML by type and by the user's rights, caching of rights, detail templates with tags,
 * variables and related rows, autocompletion, user and registration settings, filtered and sorted
 * queries, and record selections held in the session. Each test starts with Web.Context and names
 * a user where rights matter. Books 1 and 2 belong to templet 1; records 1 to 3 belong to templet
 * 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using ims.Model;
using ims.web;
using Xunit;

namespace ims.Tests
{
    public class DataTests
    {
        static Field F(int id) { return DAL.Field.getFieldById(id); }

        /// <summary>
        /// Loads every record of templet 1 unsorted and picks one by ID; Single throws if that ID
        /// is absent.
        /// </summary>
        static ObjItem Book(int id)
        {
            return DAL.ObjItem.getObjItems(new Filter { TempletID = 1 }, null).Single(i => i.ID == id);
        }

        /// <summary>
        /// Renders field fid of the record from the value its Data holds under the Field object
        /// that F returns.
        /// </summary>
        static string Html(int fid, ObjItem book) { return comm.makeValueHtml(F(fid), book.ID, book.Data[F(fid)]); }

        [Fact]
        public void MakeValueHtmlShowsEachTypeByItsFormat()
        {
            Web.Context(user: "editor");
            ObjItem book = Book(1);
            Assert.Equal("C#入门<br />&nbsp;&nbsp;第二版", Html(1, book));
            // Field 2 gets thousands separators and two decimals, field 3 is shown as a yyyy-MM-dd
            // date, and field 5, a true flag, becomes an image.
            Assert.Equal("1,234.50", Html(2, book));
            Assert.Equal("2020-01-02", Html(3, book));
            Assert.Equal("<img src=\"images/true.gif\" />", Html(5, book));
            // For the editor the e-mail value is wrapped in a toSend link; for the visitor the
            // same value comes back as plain text.
            Assert.Contains("toSend('mail', 'a@b.cn')", Html(6, book));
            Assert.Equal("北京", Html(8, book));
            // Book 2's empty date renders as &nbsp; rather than as an empty string.
            Assert.Equal("&nbsp;", Html(3, Book(2)));

            Web.Context(user: "visitor");
            Assert.Equal("a@b.cn", Html(6, book));
        }

        [Fact]
        public void MakeValueHtmlHidesUnreadableFieldsAndLinksInnerLinks()
        {
            Web.Context(user: "alice");
            ObjItem book = Book(1);
            // Field 7 is unreadable for alice, so it is masked; the editor sees the stored value.
            Assert.Equal("<span class='gray'>******</span>", Html(7, book));
            // A field 4 value becomes a link to LinkQuery.aspx that carries the field ID and the
            // URL-encoded value, with a title that names the match.
            Assert.Equal("<a href='LinkQuery.aspx?fid=4&value=%e5%bc%a0%e4%b8%89' title='链接到：“姓名”等于“张三”的『作者』' target='_self'>张三</a>", Html(4, book));
            Web.Context(user: "editor");
            Assert.Equal("秘密", Html(7, book));
        }

        [Fact]
        public void PowersAreCachedUntilCleared()
        {
            Web.Context(user: "bob");
            // The first call fixes bob's rights, so a HiddenFields row added afterwards takes
            // effect only after ClearPowerCache. Field 2 has no such row and stays readable.
            Assert.True(DAL.Power.IsReadableField(F(1)));
            Web.Sql("INSERT INTO HiddenFields VALUES ('bob', 1)");
            Assert.True(DAL.Power.IsReadableField(F(1)));
            comm.ClearPowerCache();
            Assert.False(DAL.Power.IsReadableField(F(1)));
            Assert.True(DAL.Power.IsReadableField(F(2)));
        }

        [Fact]
        public void GetDetailHtmlFillsTagsVariablesAndRelatedRows()
        {
            Web.Context(user: "editor");
            // Square brackets take a field's display HTML, $Name$ takes a record or site value, a
            // leading underscore writes the amount in capital Chinese numerals inside a span, and
            // an unknown tag is left as written.
            string html = comm.getDetailHtml("<p>[BookTitle]|$OrgName$|$ID$|$BuildBy$|$ModifiedAt$|[_BookPrice]|[NoSuchField]</p>"
                + "<table><tr><td>$D1.OrderNumber</td><td>$D1.[AuthorHome].R</td></tr></table>", Book(1));
            // The table row holding the $D1. columns is repeated once for each of book 1's two
            // related rows, numbered 1 and 2.
            Assert.Equal("<p>C#入门<br />&nbsp;&nbsp;第二版|测试单位|1|admin|2024-05-06 07:08:09|<span>壹仟贰佰叁拾肆元伍角整</span>|[NoSuchField]</p>"
                + "<table><tr><td>1</td><td>北京</td></tr><tr><td>2</td><td>天津</td></tr></table>", html);

            // Book 2 has no related rows, so the row template is kept once with empty cells, and
            // an empty [_PhotoSet] gives an empty span.
            Assert.Equal("<span></span><table><tr><td></td><td></td></tr></table>",
                comm.getDetailHtml("[_PhotoSet]<table><tr><td>$D1.OrderNumber</td><td>$D1.[AuthorHome].R</td></tr></table>", Book(2)));
        }

        [Fact]
        public void GetCompletionListReturnsStoredValuesWithThePrefix()
        {
            Web.Context(user: "alice");
            // The last argument is a field ID, or an ID and a column joined by |. Only stored
            // values that start with the prefix are returned.
            Assert.Equal(new[] { "张三" }, comm.GetCompletionList("张", 10, "9"));
            Assert.Equal(new[] { "admin" }, comm.GetCompletionList("ad", 10, "2|Builder"));
            // Field 7 is hidden from alice, so its values are not offered. An unknown field ID, an
            // unknown column or a malformed key gives an empty list rather than an error.
            Assert.Empty(comm.GetCompletionList("秘", 10, "7"));
            Assert.Empty(comm.GetCompletionList("a", 10, "999"));
            Assert.Empty(comm.GetCompletionList("a", 10, "2|Nothing"));
            Assert.Empty(comm.GetCompletionList("a", 10, "x|y|z"));
        }

        [Fact]
        public void UserContextAndRegistrationFieldsFollowDatabaseAndSettings()
        {
            Web.Context(user: "editor");
            // Rights are read for the current user: the editor may send mail and gets the pop
            // helper, and the visitor may not send SMS. The RealName registration field is enabled
            // and required.
            Assert.True(comm.UserContext.RolePower.MailPower.AllowSend);
            Assert.True(comm.UserContext.AllowPopHelper);
            Web.Context(user: "visitor");
            Assert.False(comm.UserContext.RolePower.SmsPower.AllowSend);
            Assert.True(comm.UserFieldEnabled(UserFields.RealName));
            Assert.True(comm.UserFieldRequired(UserFields.RealName));
            Assert.True(comm.EnRealName);
        }

        static FilterCondition Cond(string field, CondOperator op, string value)
        {
            // Builds a text condition on a field named by its column, with the operand in Value1.
            return new FilterCondition { FieldName = field, DataType = DataType.文本, Operator = op, Value1 = value };
        }

        [Fact]
        public void GetObjItemsJoinsConditionsAndSorts()
        {
            Web.Context();
            Filter filter = new Filter { TempletID = 2 };
            filter.Filters.Add(Cond("AuthorName", CondOperator.等于, "张三"));
            filter.Filters.Add(Cond("AuthorHome", CondOperator.等于, "上海"));
            // A single logic operator joins the two conditions. With OR, records 3, 1 and 2 come
            // back sorted by AuthorHome descending; with AND, no record matches both.
            filter.LogicOperators.Add(LogicOperator.或者);
            var sort = new SortSetting(SortAccording.指定字段, "AuthorHome", SortDirection.Descending);
            Assert.Equal(new[] { 3, 1, 2 }, DAL.ObjItem.getObjItems(filter, sort).Select(i => i.ID));
            filter.LogicOperators[0] = LogicOperator.并且;
            Assert.Empty(DAL.ObjItem.getObjItems(filter, sort));

            Filter prices = new Filter { TempletID = 1 };
            prices.Filters.Add(Cond("BookPrice", CondOperator.大于, "100"));
            // Only book 1, priced 1,234.50 as shown earlier, lies above 100.
            Assert.Equal(new[] { 1 }, DAL.ObjItem.getObjItems(prices, null).Select(i => i.ID));
            // A yes/no condition uses BoolValue instead of Value1; book 2 is the record not in
            // stock.
            prices.Filters[0] = new FilterCondition { FieldName = "InStockFlag", DataType = DataType.是否, Operator = CondOperator.等于, BoolValue = false };
            Assert.Equal(new[] { 2 }, DAL.ObjItem.getObjItems(prices, null).Select(i => i.ID));
            // Book 1 was last modified at 2024-05-06 07:08:09, as the detail test shows, which is
            // before the bound; it is the only match.
            prices.Filters[0] = Cond("Modified", CondOperator.小于, "2024-05-07 00:00:00");
            Assert.Equal(new[] { 1 }, DAL.ObjItem.getObjItems(prices, null).Select(i => i.ID));
        }

        [Fact]
        public void ToViewPageOfADeletedTempletFails()
        {
            Web.Context();
            // A missing templet surfaces as a plain Exception with this message;
            // Assert.Throws<Exception> needs that exact type.
            Exception ex = Assert.Throws<Exception>(() => comm.ToViewPage(99));
            Assert.Equal("指定的模板不存在，可能已被删除！", ex.Message);
        }

        [Fact]
        public void InSameTempletNeedsRecordsOfOneTemplet()
        {
            Web.Context();
            // With nothing in the session's ObjIndexes the result is (false, 0). When every index
            // names templet 2 it is (true, 2), and mixing templets gives false.
            Assert.Equal(new KeyValuePair<bool, int>(false, 0), BLL.ObjItem.InSameTemplet());
            HttpContext.Current.Session["ObjIndexes"] = new List<ObjIndex> { new ObjIndex(2, 1), new ObjIndex(2, 3) };
            Assert.Equal(new KeyValuePair<bool, int>(true, 2), BLL.ObjItem.InSameTemplet());
            HttpContext.Current.Session["ObjIndexes"] = new List<ObjIndex> { new ObjIndex(2, 1), new ObjIndex(1, 1) };
            Assert.False(BLL.ObjItem.InSameTemplet().Key);
        }
    }
}
