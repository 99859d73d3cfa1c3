/*
 * Holds the serializable model of templates, their fields, records, filters and related queries
 * that the web layer renders and queries with. A Templet owns its Filters and a ViewSetting whose
 * RelatedQuery list supplies sub-data to detail pages. A Field may carry an InnerLink, which turns
 * its value into a link to another template or a directory. ObjItem keeps field values in a
 * dictionary keyed by Field, which works because Field equality rests on ID alone. Dynamic
 * conditions pair a field of the target template with a field of the current record, and
 * LogicOperators join conditions in order.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace ims.Model
{
    /// <summary>
    /// 模板字段；ObjItem.Data以字段为键，因此字段按ID比较
    /// </summary>
    [Serializable]
    public class Field
    {
        public int ID { get; set; }
        public int TempletId { get; set; }
        /// <summary>显示名称</summary>
        public string Name { get; set; }
        /// <summary>数据表中的列名</summary>
        public string FieldName { get; set; }
        public DataType DataType { get; set; }
        /// <summary>公式的DbType、特殊文本的SpecialText、属性的BaseAttribute、变量的Variable或查询的来源字段ID</summary>
        public object Argument { get; set; }
        public NumberFormat NumberFormat { get; set; }
        public DateTimeType DateTimeType { get; set; }
        public InnerLink? InnerLink { get; set; }
        public bool EnEditor { get; set; }

        /// <summary>
        /// Two Field instances loaded separately but sharing an ID are equal, so a freshly fetched
        /// Field finds its value in ObjItem.Data; Name, FieldName and type play no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            Field other = obj as Field;
            return other != null && other.ID == ID;
        }

        /// <summary>
        /// Returns ID so that hashing agrees with Equals; fields with equal IDs land in the same
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return ID;
        }
    }

    [Serializable]
    public class NumberFormat
    {
        public int DecimalPlaces { get; set; }
        /// <summary>千位分组</summary>
        public bool Grouping { get; set; }
    }

    /// <summary>
    /// This is a value type, so Field.InnerLink is a nullable struct that callers test against null
    /// and read through .Value; copies taken from it share the same DynConditions and
    /// LogicOperators lists.
    /// </summary>
    [Serializable]
    public struct InnerLink
    {
        public InnerLinkTarget Target { get; set; }
        public int TargetDirID { get; set; }
        public string TempletTable { get; set; }
        public string Filter { get; set; }
        public List<DynCondition> DynConditions { get; set; }
        public List<LogicOperator> LogicOperators { get; set; }

        /// <summary>
        /// True only when exactly one dynamic condition exists; a null list gives false. Callers
        /// combine it with an empty TargetField to link each value straight to the matching target
        /// records.
        /// </summary>
        public bool UseOneDynCondition
        {
            get { return DynConditions != null && DynConditions.Count == 1; }
        }
    }

    [Serializable]
    public class DynCondition
    {
        /// <summary>目标模板中的字段</summary>
        public string SourceField { get; set; }
        /// <summary>当前模板中比较的字段，空则为当前字段</summary>
        public string TargetField { get; set; }
        public CondOperator Operator { get; set; }
    }

    [Serializable]
    public class Templet
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public ViewSetting ViewSetting { get; set; }
        public List<Filter> Filters { get; set; }
    }

    [Serializable]
    public class ViewSetting
    {
        public DataViews DefaultView { get; set; }
        public List<RelatedQuery> Querys { get; set; }
    }

    [Serializable]
    public class RelatedQuery
    {
        /// <summary>$D1…$D9</summary>
        public string RefName { get; set; }
        public string TempletTable { get; set; }
        public string Filter { get; set; }
        public List<DynCondition> DynConditions { get; set; }
        public List<LogicOperator> LogicOperators { get; set; }
        public string SortField { get; set; }
        public SortDirection SortDirection { get; set; }
    }

    [Serializable]
    public class Filter
    {
        public int TempletID { get; set; }
        public string Name { get; set; }
        public List<FilterCondition> Filters { get; set; }
        public List<LogicOperator> LogicOperators { get; set; }

        /// <summary>
        /// Both lists start empty so conditions and operators can be appended without null checks.
        /// </summary>
        public Filter()
        {
            Filters = new List<FilterCondition>();
            LogicOperators = new List<LogicOperator>();
        }
    }

    [Serializable]
    public class FilterCondition
    {
        public byte CondIndex { get; set; }
        public string FieldName { get; set; }
        public DataType DataType { get; set; }
        public CondOperator Operator { get; set; }
        public string Value1 { get; set; }
        public bool BoolValue { get; set; }
    }

    public class SortSetting
    {
        public SortAccording According { get; set; }
        public string Field { get; set; }
        public SortDirection Direction { get; set; }

        public SortSetting(SortAccording according, string field, SortDirection direction)
        {
            According = according;
            Field = field;
            Direction = direction;
        }
    }

    [Serializable]
    public class ObjItem
    {
        public int ID { get; set; }
        public int TempletId { get; set; }
        public string Builder { get; set; }
        public string LastMender { get; set; }
        public DateTime LastModified { get; set; }
        public byte SecLevel { get; set; }
        public Dictionary<Field, object> Data { get; set; }
    }

    /// <summary>
    /// 用户在模板中的权限：被隐藏的字段
    /// </summary>
    [Serializable]
    public class TempletPower
    {
        public List<int> HiddenFieldIds { get; set; }
    }

    [Serializable]
    public class Dir
    {
        public int ID { get; set; }
        public string DirName { get; set; }
    }
}
