/*
 * Reads records of a template's data table and resolves the values of variables and base
 * attributes. getObjItems turns a Model.Filter into one parameterized SELECT, joining conditions
 * left to right with AND or OR. It then maps each row to a Model.ObjItem whose Data holds every
 * template field, converted by that field's DbType. Date values travel as text in DateFormat, so
 * toDbValue and fromDbValue use that same pattern in both directions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web.UI.WebControls;
using ims.Model;

namespace ims.DAL
{
    public static class ObjItem
    {
        /// <summary>
        /// Fixed-width, most-significant-first text, so comparisons such as &gt; and &lt; on date
        /// columns stored in this form follow time order.
        /// </summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        public static string getVariableValue(Variable variable)
        {
            switch (variable)
            {
                case Variable.OrgName:
                    return Comm.Vars.OrgName;
                case Variable.SysName:
                    return Comm.Vars.SysName;
                default:
                    throw new Exception("意外的Variable枚举值！");
            }
        }

        public static object getAttrValue(Model.ObjItem item, BaseAttribute attr)
        {
            switch (attr)
            {
                case BaseAttribute.Builder:
                    return item.Builder;
                case BaseAttribute.LastMender:
                    return item.LastMender;
                case BaseAttribute.Modified:
                    return item.LastModified;
                case BaseAttribute.SecLevel:
                    return item.SecLevel;
                default:
                    throw new Exception("意外的BaseAttribute枚举值！");
            }
        }

        /// <summary>
        /// 过滤器所在模板中满足其条件（按逻辑运算符连接）的记录，按排序设置排列
        /// </summary>
        public static List<Model.ObjItem> getObjItems(Model.Filter filter, SortSetting sort)
        {
            Model.Templet tpl = Templet.getTempletById(filter.TempletID);
            if (tpl == null)
                throw new Exception("指定的模板不存在，可能已被删除！");

            StringBuilder sql = new StringBuilder("SELECT * FROM " + Comm.Quote(tpl.TableName));
            List<object> args = new List<object>();
            // Each condition's field is looked up first, so an unknown column fails with a clear
            // message; base attribute names such as Modified resolve through getField's built-in
            // fields.
            for (int i = 0; i < filter.Filters.Count; i++)
            {
                FilterCondition fc = filter.Filters[i];
                Model.Field field = Field.getField(tpl.ID, fc.FieldName);
                if (field == null)
                    throw new Exception("过滤条件中的字段“" + fc.FieldName + "”不存在！");
                // LogicOperators[i - 1] joins condition i to those before it without parentheses,
                // so SQL precedence applies: A OR B AND C is read as A OR (B AND C).
                if (i == 0)
                    sql.Append(" WHERE ");
                else
                    sql.Append(filter.LogicOperators[i - 1] == LogicOperator.并且 ? " AND " : " OR ");
                // The parameter number equals args.Count before adding, so condition i binds
                // @p{i}: @p0, @p1 and so on.
                sql.Append(Comm.Quote(fc.FieldName) + getSqlOperator(fc.Operator) + "@p" + args.Count);
                // Yes/no conditions bind BoolValue directly; every other condition converts Value1
                // to the stored form of the field's type, so numbers compare as numbers and dates
                // as DateFormat text.
                args.Add(fc.DataType == DataType.是否 ? fc.BoolValue : toDbValue(fc.Value1, Field.getDbtype(field)));
            }
            // ID is always the last sort key, so ties, and all records when no sort is given, come
            // in ID order.
            sql.Append(" ORDER BY ");
            if (sort != null && !string.IsNullOrEmpty(sort.Field))
                sql.Append(Comm.Quote(sort.Field) + (sort.Direction == SortDirection.Descending ? " DESC, " : ", "));
            sql.Append("ID");

            List<Model.Field> fields = Field.getFields(tpl.ID);
            // Types are worked out once per call rather than per row, since a 查询 field needs a
            // database read to find its source.
            List<DbType> types = fields.ConvertAll(Field.getDbtype);
            List<Model.ObjItem> items = new List<Model.ObjItem>();
            foreach (DataRow row in Comm.Query(sql.ToString(), args.ToArray()).Rows)
            {
                Model.ObjItem item = new Model.ObjItem();
                item.ID = Convert.ToInt32(row["ID"]);
                item.TempletId = tpl.ID;
                item.Builder = Convert.ToString(row["Builder"]);
                item.LastMender = Convert.ToString(row["LastMender"]);
                item.LastModified = (DateTime)fromDbValue(row["Modified"], DbType.DateTime);
                item.SecLevel = Convert.ToByte(row["SecLevel"]);
                item.Data = new Dictionary<Model.Field, object>();
                for (int i = 0; i < fields.Count; i++)
                    item.Data[fields[i]] = fromDbValue(row[fields[i].FieldName], types[i]);
                items.Add(item);
            }
            return items;
        }

        private static string getSqlOperator(CondOperator op)
        {
            switch (op)
            {
                case CondOperator.等于:
                    return " = ";
                case CondOperator.不等于:
                    return " <> ";
                case CondOperator.大于:
                    return " > ";
                case CondOperator.大于或等于:
                    return " >= ";
                case CondOperator.小于:
                    return " < ";
                case CondOperator.小于或等于:
                    return " <= ";
                default:
                    throw new Exception("意外的CondOperator枚举值！");
            }
        }

        private static object toDbValue(string value, DbType type)
        {
            switch (type)
            {
                case DbType.Double:
                case DbType.Byte:
                    // Byte values (SecLevel) are bound as doubles too; text is parsed with the
                    // invariant culture, so '.' is the decimal separator.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DbType.DateTime:
                    // Date text is parsed with the current culture and rewritten in DateFormat
                    // before binding.
                    return Convert.ToDateTime(value).ToString(DateFormat);
                default:
                    return value;
            }
        }

        private static object fromDbValue(object value, DbType type)
        {
            // A NULL column becomes null whatever the type.
            if (value is DBNull)
                return null;
            switch (type)
            {
                case DbType.Double:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case DbType.DateTime:
                    // Date columns may arrive either as DateTime or as text; text must match
                    // DateFormat exactly, or ParseExact throws.
                    return value is DateTime ? value : DateTime.ParseExact((string)value, DateFormat, CultureInfo.InvariantCulture);
                case DbType.Boolean:
                    return Convert.ToBoolean(value);
                default:
                    // Every other type comes back as invariant-culture text.
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
