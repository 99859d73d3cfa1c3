/*
 * Caches, per user name and template, the IDs of fields hidden from that user, loading them from
 * HiddenFields on first use. A field is readable when its ID is not in that list. ClearPowerCache
 * drops only the current user's entries, so other users' cached lists stay as loaded until their
 * own entries are cleared.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ims.Common;
using ims.Model;

namespace ims.DAL
{
    public static class Power
    {
        /// <summary>
        /// 用户名 -> (模板ID -> 权限)
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, TempletPower>> cache = new Dictionary<string, Dictionary<int, TempletPower>>();

        public static void ClearPowerCache()
        {
            // Dictionary does not support concurrent writes, so every access to cache, here and in
            // getTempletPower, holds a lock on the dictionary itself.
            lock (cache)
            {
                cache.Remove(funcs.getCurrentUserName());
            }
        }

        /// <summary>
        /// 当前用户在模板中的权限
        /// </summary>
        public static TempletPower getTempletPower(int tid)
        {
            // Anonymous requests all share the empty name as one cache entry.
            string user = funcs.getCurrentUserName();
            lock (cache)
            {
                Dictionary<int, TempletPower> powers;
                if (!cache.TryGetValue(user, out powers))
                    cache[user] = powers = new Dictionary<int, TempletPower>();
                TempletPower power;
                if (!powers.TryGetValue(tid, out power))
                {
                    // The join on Fields keeps only hidden fields that belong to this template.
                    DataTable dt = Comm.Query("SELECT h.FieldId FROM HiddenFields h JOIN Fields f ON f.ID = h.FieldId WHERE h.UserName = @p0 AND f.TempletId = @p1", user, tid);
                    power = new TempletPower();
                    power.HiddenFieldIds = dt.Rows.Cast<DataRow>().Select(r => System.Convert.ToInt32(r[0])).ToList();
                    powers[tid] = power;
                }
                return power;
            }
        }

        public static bool IsReadableField(Model.Field field, TempletPower power)
        {
            return !power.HiddenFieldIds.Contains(field.ID);
        }

        public static bool IsReadableField(Model.Field field)
        {
            return IsReadableField(field, getTempletPower(field.TempletId));
        }
    }
}
