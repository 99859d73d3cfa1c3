/*
 * Declares the enumerations the model and web layer switch on: field data types, statistic
 * functions, filter operators, security levels, ways of fetching data, views, date grouping and
 * the like. Several member names double as list values and display text, because the web layer
 * fills lists with Enum.GetNames and parses the choices back with Enum.Parse.
 */
using System;

namespace ims.Model
{
    public enum DataType { 文本, 数字, 日期时间, 单选列表, 多选列表, 是否, 图片, 文件, 超链接, 公式, 查询, 自动编号, 特殊文本, 变量, 属性 }

    public enum ComputeFunction { 合计, 平均值, 最大值, 最小值, 方差, 标准偏差, 计数 }

    /// <summary>
    /// 等于、不等于：按相等的值关联记录的条件需要它们
    /// </summary>
    public enum CondOperator { 等于, 不等于, 大于, 大于或等于, 小于, 小于或等于 }

    /// <summary>
    /// The byte values 1 to 3 become the Value of the items in security-level lists.
    /// </summary>
    public enum SecLevels : byte { 一 = 1, 二 = 2, 三 = 3 }

    public enum UserFields { RealName }

    public enum LicenseType { Unregistered, Trial, NonCommercial, Standard, Professional }

    public enum GettingDataWay { OpenDir, OpenFilter, OpenDefFilter, Search, LinkQuery, DynQueryAndLinkQuery, BuildChart }

    public enum DataViews { ViewObj, ViewData, OverviewList, DetailList, BuildChart, StatisticsReport }

    public enum DateSection { 月, 周, 季度, 年, 日 }

    public enum DatePart { 第n之前的, 第n, 第n之后的, 过去的n到现在的, 现在的n到未来的 }

    /// <summary>
    /// Middle：首末之间的项
    /// </summary>
    public enum ItemLocation { First, Middle, Last }

    public enum SpecialText { 电子邮箱, 手机号码, QQ号码, MSN号码 }

    /// <summary>
    /// 每条记录都有的属性
    /// </summary>
    public enum BaseAttribute { Builder, LastMender, Modified, SecLevel }

    /// <summary>
    /// 模板中可以显示的系统设置
    /// </summary>
    public enum Variable { OrgName, SysName }

    public enum DateTimeType { YMD, YMD_HM, YMD_HMS }

    public enum LogicOperator { 并且, 或者 }

    public enum InnerLinkTarget { Templet, Dir }

    public enum SortAccording { 指定字段 }

    public enum PromptType { Failure }
}
