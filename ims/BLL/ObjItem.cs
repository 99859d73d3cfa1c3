/*
 * Builds the list of record indexes (template ID, record ID) that a data-reading setting selects.
 * It can store that list in the session under ObjIndexes, so a later request such as InSameTemplet
 * reads the same selection. Records always come from DAL.ObjItem.getObjItems. The reading way
 * decides which templates and filters are used, and a keyword search is narrowed in memory by
 * addIndexes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using ims.Model;

namespace ims.BLL
{
    public static class ObjItem
    {
        private const string SessionKey = "ObjIndexes";

        /// <summary>
        /// 按读取设置选出记录的索引，save为真时保存在会话中
        /// </summary>
        public static List<ObjIndex> GetObjIndexes(getData_setting setting, bool save)
        {
            List<ObjIndex> indexes = new List<ObjIndex>();
            switch (setting.Way)
            {
                // Opening a directory lists every record of the template whose ID is in Argument,
                // using a new Filter with only TempletID set.
                case GettingDataWay.OpenDir:
                    {
                        Filter all = new Filter();
                        all.TempletID = (int)setting.Argument;
                        addIndexes(indexes, DAL.ObjItem.getObjItems(all, null), null);
                        break;
                    }
                // A search loads all records of every template in ID order and keeps those whose
                // text values contain the keyword in Argument, so results are grouped by template.
                case GettingDataWay.Search:
                    foreach (DataRow row in DAL.Comm.Query("SELECT ID FROM Templets ORDER BY ID").Rows)
                    {
                        Filter all = new Filter();
                        all.TempletID = Convert.ToInt32(row[0]);
                        addIndexes(indexes, DAL.ObjItem.getObjItems(all, null), (string)setting.Argument);
                    }
                    break;
                default:
                    // Any other way applies the setting's filters one after another; a record
                    // matched by several filters is added once per filter.
                    if (setting.Filters != null)
                        foreach (Filter filter in setting.Filters)
                            addIndexes(indexes, DAL.ObjItem.getObjItems(filter, null), null);
                    break;
            }
            // Saving needs a current HTTP context with session state.
            if (save)
                HttpContext.Current.Session[SessionKey] = indexes;
            return indexes;
        }

        /// <summary>
        /// 加入记录的索引；有关键词时只加入文本字段（值为字符串）含有关键词的记录
        /// </summary>
        private static void addIndexes(List<ObjIndex> indexes, List<Model.ObjItem> items, string keyword)
        {
            foreach (Model.ObjItem item in items)
            {
                // With no keyword every item matches. Otherwise only string values are tested, and
                // testing stops once one contains the keyword; numbers, dates and booleans are
                // never searched.
                bool match = keyword == null;
                foreach (KeyValuePair<Model.Field, object> kv in item.Data)
                    if (!match && kv.Value is string)
                        match = ((string)kv.Value).Contains(keyword);
                if (match)
                    indexes.Add(new ObjIndex(item.TempletId, item.ID));
            }
        }

        /// <summary>
        /// 会话中保存的记录是否都属于同一模板，是则同时返回该模板ID
        /// </summary>
        public static KeyValuePair<bool, int> InSameTemplet()
        {
            // Returns (false, 0) when nothing was saved or the list is empty. Saved indexes from
            // templates 3, 3, 3 give (true, 3); from templates 3 and 5 they give (false, 0).
            List<ObjIndex> indexes = HttpContext.Current.Session[SessionKey] as List<ObjIndex>;
            if (indexes == null || indexes.Count == 0)
                return new KeyValuePair<bool, int>(false, 0);
            int tid = indexes[0].TempletID;
            return indexes.TrueForAll(delegate(ObjIndex oi) { return oi.TempletID == tid; }) ? new KeyValuePair<bool, int>(true, tid) : new KeyValuePair<bool, int>(false, 0);
        }
    }
}
