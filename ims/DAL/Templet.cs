/*
 * Loads a template row by ID or by data table name and builds Model.Templet, decoding its default
 * view and JSON columns. Both lookups share read, which returns null when no row matches.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ims.Model;

namespace ims.DAL
{
    public static class Templet
    {
        public static Model.Templet getTempletById(int id)
        {
            return read("ID = @p0", id);
        }

        /// <summary>
        /// 按数据表名取模板，不存在时返回null
        /// </summary>
        public static Model.Templet getTemplet(string tableName)
        {
            return read("TableName = @p0", tableName);
        }

        private static Model.Templet read(string where, object arg)
        {
            // Only the fixed conditions of the two callers reach the SQL text; the looked-up value
            // is bound as @p0.
            DataTable dt = Comm.Query("SELECT * FROM Templets WHERE " + where, arg);
            if (dt.Rows.Count == 0)
                return null;
            DataRow row = dt.Rows[0];
            Model.Templet tpl = new Model.Templet();
            tpl.ID = Convert.ToInt32(row["ID"]);
            tpl.Name = (string)row["Name"];
            tpl.TableName = (string)row["TableName"];
            tpl.ViewSetting = new ViewSetting();
            tpl.ViewSetting.DefaultView = (DataViews)Enum.Parse(typeof(DataViews), (string)row["DefaultView"]);
            tpl.ViewSetting.Querys = Comm.FromJson<List<RelatedQuery>>(row["Querys"]);
            // A NULL or empty Filters column gives an empty list, so callers can iterate it
            // directly; Querys stays null in that case.
            tpl.Filters = Comm.FromJson<List<Model.Filter>>(row["Filters"]) ?? new List<Model.Filter>();
            return tpl;
        }
    }
}
