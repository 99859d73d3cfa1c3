/*
 * Shows a query field as the field it draws from. The source field is reloaded by the ID held in
 * Argument, then given the query field's identity and link, so only the type and format come from
 * the source.
 */
using System;

namespace ims.BLL
{
    public static class Field
    {
        /// <summary>
        /// 查询字段按其来源字段显示：取来源字段的类型与格式，保留查询字段自身的标识与链接
        /// </summary>
        public static Model.Field MergeQuerySource(Model.Field field)
        {
            Model.Field source = DAL.Field.getFieldById((int)field.Argument);
            if (source == null)
                throw new Exception("查询字段“" + field.Name + "”的来源字段不存在！");
            source.ID = field.ID;
            source.TempletId = field.TempletId;
            source.Name = field.Name;
            source.FieldName = field.FieldName;
            source.InnerLink = field.InnerLink;
            return source;
        }
    }
}
