/*
 * Loads template field definitions from the Fields table and turns each row into Model.Field,
 * decoding its Argument by data type. The four base attributes are not stored rows; getField
 * builds a 属性 field for them when asked. getDbtype tells how a field's values are stored,
 * following a 查询 field to its source, and DAL.ObjItem uses it to convert filter values and row
 * values. getValuesForField reads distinct stored values of one field for prefix suggestions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using ims.Model;

namespace ims.DAL
{
    public static class Field
    {
        /// <summary>
        /// 按列名取字段；基本属性名（Builder等）得到参数为该属性的“属性”字段
        /// </summary>
        public static Model.Field getField(int tid, string fieldName)
        {
            // Names equal to a BaseAttribute member, such as "Modified", are answered without a
            // query, so such fields never come from the table or from getFields.
            if (IsAttrField(fieldName))
            {
                BaseAttribute attr = (BaseAttribute)Enum.Parse(typeof(BaseAttribute), fieldName);
                Model.Field f = new Model.Field();
                f.TempletId = tid;
                f.Name = getBaseAttrName(attr);
                f.FieldName = fieldName;
                f.DataType = DataType.属性;
                f.Argument = attr;
                return f;
            }
            // Returns null when the template has no field with that column name.
            return read(Comm.Query("SELECT * FROM Fields WHERE TempletId = @p0 AND FieldName = @p1", tid, fieldName));
        }

        public static Model.Field getFieldById(int id)
        {
            return read(Comm.Query("SELECT * FROM Fields WHERE ID = @p0", id));
        }

        /// <summary>
        /// 模板的全部字段（不含基本属性）
        /// </summary>
        internal static List<Model.Field> getFields(int tid)
        {
            List<Model.Field> fields = new List<Model.Field>();
            // Ordered by ID, so the list and the value dictionaries DAL.ObjItem builds from it
            // keep a stable order.
            foreach (DataRow row in Comm.Query("SELECT * FROM Fields WHERE TempletId = @p0 ORDER BY ID", tid).Rows)
                fields.Add(read(row));
            return fields;
        }

        private static Model.Field read(DataTable dt)
        {
            return dt.Rows.Count == 0 ? null : read(dt.Rows[0]);
        }

        private static Model.Field read(DataRow row)
        {
            Model.Field f = new Model.Field();
            f.ID = Convert.ToInt32(row["ID"]);
            f.TempletId = Convert.ToInt32(row["TempletId"]);
            f.Name = (string)row["Name"];
            f.FieldName = (string)row["FieldName"];
            // DataType and DateTimeType are stored as enum member names; a name not in the enum
            // makes Enum.Parse throw.
            f.DataType = (DataType)Enum.Parse(typeof(DataType), (string)row["DataType"]);
            f.DateTimeType = (DateTimeType)Enum.Parse(typeof(DateTimeType), (string)row["DateTimeType"]);
            f.NumberFormat = Comm.FromJson<NumberFormat>(row["NumberFormat"]);
            f.EnEditor = Convert.ToBoolean(row["EnEditor"]);
            // When the column is NULL, InnerLink keeps the value Model.Field gives it by default.
            if (!(row["InnerLink"] is DBNull))
                f.InnerLink = Comm.FromJson<InnerLink>(row["InnerLink"]);
            // Argument is stored as text whose meaning depends on the data type: a DbType name for
            // 公式, a SpecialText, BaseAttribute or Variable name, or the source field ID for 查询.
            // Other types keep the raw text, which may be null.
            string arg = row["Argument"] as string;
            switch (f.DataType)
            {
                case DataType.公式:
                    f.Argument = Enum.Parse(typeof(DbType), arg);
                    break;
                case DataType.特殊文本:
                    f.Argument = Enum.Parse(typeof(SpecialText), arg);
                    break;
                case DataType.属性:
                    f.Argument = Enum.Parse(typeof(BaseAttribute), arg);
                    break;
                case DataType.变量:
                    f.Argument = Enum.Parse(typeof(Variable), arg);
                    break;
                case DataType.查询:
                    f.Argument = Convert.ToInt32(arg);
                    break;
                default:
                    f.Argument = arg;
                    break;
            }
            return f;
        }

        public static string getBaseAttrName(BaseAttribute attr)
        {
            switch (attr)
            {
                case BaseAttribute.Builder:
                    return "创建者";
                case BaseAttribute.LastMender:
                    return "最后修改者";
                case BaseAttribute.Modified:
                    return "修改时间";
                case BaseAttribute.SecLevel:
                    return "密级";
                default:
                    throw new Exception("意外的BaseAttribute枚举值！");
            }
        }

        public static bool IsAttrField(string name)
        {
            // Given a string, Enum.IsDefined matches member names exactly, including case.
            return Enum.IsDefined(typeof(BaseAttribute), name);
        }

        /// <summary>
        /// 字段值在数据库中的类型
        /// </summary>
        public static DbType getDbtype(Model.Field field)
        {
            // A 查询 field returns its source field's type, and the lookup repeats until a non-query
            // source is reached. A missing source counts as String.
            switch (field.DataType)
            {
                case DataType.数字:
                    return DbType.Double;
                case DataType.日期时间:
                    return DbType.DateTime;
                case DataType.是否:
                    return DbType.Boolean;
                case DataType.公式:
                    // 公式 fields keep their result type in Argument, already parsed into DbType by
                    // read.
                    return (DbType)field.Argument;
                case DataType.查询:
                    Model.Field source = getFieldById((int)field.Argument);
                    return source == null ? DbType.String : getDbtype(source);
                case DataType.属性:
                    switch ((BaseAttribute)field.Argument)
                    {
                        case BaseAttribute.Modified:
                            return DbType.DateTime;
                        case BaseAttribute.SecLevel:
                            // SecLevel is reported as Byte, which toDbValue binds as a double.
                            return DbType.Byte;
                        default:
                            return DbType.String;
                    }
                default:
                    return DbType.String;
            }
        }

        /// <summary>
        /// 字段中以prefix开头的不同值，最多count个
        /// </summary>
        public static StringCollection getValuesForField(Model.Field field, string prefix, int count)
        {
            StringCollection values = new StringCollection();
            // Without a template there is no table to read, so an empty collection is returned.
            Model.Templet tpl = Templet.getTempletById(field.TempletId);
            if (tpl == null)
                return values;
            string col = Comm.Quote(field.FieldName);
            // Keeps values whose first length(prefix) characters equal the prefix, so "ab" matches
            // "abc" but not "xab", and an empty prefix matches every non-NULL value. Results are
            // sorted ascending and capped at count.
            DataTable dt = Comm.Query("SELECT DISTINCT " + col + " FROM " + Comm.Quote(tpl.TableName) + " WHERE substr(" + col + ", 1, length(@p0)) = @p0 ORDER BY 1 LIMIT @p1", prefix, count);
            foreach (DataRow row in dt.Rows)
                values.Add(Convert.ToString(row[0]));
            return values;
        }
    }
}
