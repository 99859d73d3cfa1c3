/*
 * Checks the shared helpers against fixed results: NumTool.ConvertSum's wording of amounts in
 * capital Chinese numerals, and the comm methods that fill list controls from the enums, build
 * pager lists, format time spans and labels, and set up controls.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using ims.Common;
using ims.Model;
using ims.web;
using Xunit;

namespace ims.Tests
{
    public class CommonTests
    {
        [Fact]
        public void ConvertSumFollowsTheZeroAndGroupRules()
        {
            // Thousands, hundreds and tens each carry their unit, and 整 closes an amount only when
            // there are no fen: 1234.5 gives 仟, 佰, 拾 and 元, then 伍角 and 整.
            Assert.Equal("壹仟贰佰叁拾肆元伍角整", NumTool.ConvertSum(1234.5, null));
            // A run of zeros inside a number is written as a single 零. In 100010 the group after 万
            // is 0010, giving 壹拾万零壹拾. Likewise 101000000 gives 亿零壹佰万, and 1010 gives 仟零壹拾.
            Assert.Equal("壹拾万零壹拾元整", NumTool.ConvertSum(100010, null));
            // Below one yuan no 元 is written, and an amount with fen drops the closing 整.
            Assert.Equal("伍分", NumTool.ConvertSum(0.05, null));
            Assert.Equal("壹元零伍分", NumTool.ConvertSum(1.05, null));
            Assert.Equal("壹亿零壹佰万元整", NumTool.ConvertSum(101000000, null));
            Assert.Equal("壹仟零壹拾元整", NumTool.ConvertSum(1010, null));
            Assert.Equal("零元整", NumTool.ConvertSum(0, null));
            // With DecimalPlaces 0, -1.6 is rounded to -2 before it is worded, and the sign
            // becomes the 负 prefix.
            Assert.Equal("负贰元整", NumTool.ConvertSum(-1.6, new NumberFormat { DecimalPlaces = 0 }));
        }

        [Fact]
        public void ListsAndLabelsComeFromTheEnums()
        {
            Web.Context();
            var list = new DropDownList();
            comm.BindSecLevelList(list);
            Assert.Equal("一级:1,二级:2,三级:3", string.Join(",", list.Items.Cast<ListItem>().Select(i => i.Text + ":" + i.Value)));
            comm.BindDataTypeList(list);
            Assert.Equal("是/否", list.Items.FindByValue("是否").Text);
            comm.BindComputeFuncsList(list);
            Assert.Equal(7, list.Items.Count);
            comm.BindCondOperators(list);
            Assert.NotNull(list.Items.FindByText("大于或等于"));
            comm.GenerateDateSectionList(list);
            Assert.Equal("季", list.Items.FindByValue("季度").Text);
            // The list is cleared so that the next assert sees only the items AppendAttrItems
            // adds.
            list.Items.Clear();
            comm.AppendAttrItems(list, true);
            Assert.Equal("创建者,最后修改者,修改时间", string.Join(",", list.Items.Cast<ListItem>().Select(i => i.Text)));
            comm.AppendAttrItems(list, false);
            Assert.Equal("密级", list.Items[6].Text);

            // Pager values are zero-based: with arguments 100 and 50 they run from 0 to 99 in
            // ascending order and include 50.
            comm.GeneratePagerList(list, 100, 50);
            var pages = list.Items.Cast<ListItem>().Select(i => int.Parse(i.Value)).ToList();
            Assert.Equal(0, pages.First());
            Assert.Equal(99, pages.Last());
            Assert.Contains(50, pages);
            Assert.Equal(pages.OrderBy(p => p), pages);
            // Page counts round up: 21 records at 10 per page need 3 pages.
            Assert.Equal(3, comm.getPageCount(21, 10));

            // A span from the first of a month to the first of the next month is shown as that
            // month alone. A span within one day is shown as two short date-times joined by ～.
            Assert.Equal("2024年3月", comm.getTimeSpanText(new DateTime(2024, 3, 1), new DateTime(2024, 4, 1), ItemLocation.Middle));
            Assert.Equal("24-3-1 1:30～24-3-1 5:45", comm.getTimeSpanText(new DateTime(2024, 3, 1, 1, 30, 0), new DateTime(2024, 3, 1, 5, 45, 0), ItemLocation.Middle));
            Assert.Equal("已注册", comm.getLicenseTypeText(LicenseType.Trial));
            Assert.Equal("过去", comm.getDatePartDisplayText(DatePart.过去的n到现在的));
            Assert.Equal("QQ号码", comm.getSpecialText(SpecialText.QQ号码));

            var box = new TextBox { ID = "box" };
            // Static ClientIDMode makes the client ID equal to the ID, so the script that
            // SetAutoCheck puts into the text box's onfocus can refer to #check.
            var check = new CheckBox { ID = "check", ClientIDMode = System.Web.UI.ClientIDMode.Static };
            comm.SetVisibility(false, box);
            comm.SetAutoCheck(check, box);
            Assert.False(box.Visible);
            Assert.Equal("$('#check').attr('checked', true);", box.Attributes["onfocus"]);
        }
    }
}
