/*
 * Holds per-user profile objects: shortcuts compared by URL, the pop-up help subjects a user has
 * closed, a cart of order items addressed by template and record ID, and a record index pair. All
 * are marked serializable, and the web layer stores shortcuts and the pop-up help record as
 * profile properties under fixed names.
 */
using System;
using System.Collections.Generic;

namespace ims.Model
{
    [Serializable]
    public class InfoListSetting
    {
    }

    [Serializable]
    public class ActionAfterSaved
    {
    }

    /// <summary>
    /// 快捷方式，指向同一页面即相等
    /// </summary>
    [Serializable]
    public class Shortcut
    {
        public string Title { get; set; }
        public string Url { get; set; }

        public Shortcut(string title, string url)
        {
            Title = title;
            Url = url;
        }

        /// <summary>
        /// URLs match ignoring case, so adding the same page twice with a different title or
        /// different letter case counts as a duplicate.
        /// </summary>
        public override bool Equals(object obj)
        {
            Shortcut other = obj as Shortcut;
            return other != null && string.Equals(other.Url, Url, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Lowercases the URL so that hashes agree with the case-insensitive Equals; a null Url
            // hashes like an empty one.
            return (Url ?? "").ToLowerInvariant().GetHashCode();
        }
    }

    /// <summary>
    /// 弹出帮助，记录用户关闭了的主题
    /// </summary>
    [Serializable]
    public class PopHelper
    {
        public List<string> HiddenSubjects { get; set; }

        public PopHelper()
        {
            HiddenSubjects = new List<string>();
        }

        public bool AllowShow(string subject)
        {
            return !HiddenSubjects.Contains(subject);
        }
    }

    [Serializable]
    public class Cart
    {
        public List<OrderItem> Goods { get; set; }
        public string PriceUnit { get; set; }

        public Cart()
        {
            Goods = new List<OrderItem>();
        }

        public OrderItem Find(int tid, int rid)
        {
            return Goods.Find(delegate(OrderItem item) { return item.Tid == tid && item.Rid == rid; });
        }

        /// <summary>
        /// Find returns null when no item has this template and record ID, so the item must already
        /// be in Goods before its quantity is set.
        /// </summary>
        public void SetQuantity(int tid, int rid, int amount)
        {
            Find(tid, rid).Amount = amount;
        }
    }

    [Serializable]
    public class OrderItem
    {
        public int Tid { get; set; }
        public int Rid { get; set; }
        public int Amount { get; set; }
    }

    /// <summary>
    /// 记录索引，按模板ID与记录ID比较
    /// </summary>
    [Serializable]
    public struct ObjIndex
    {
        public int TempletID { get; private set; }
        public int RecordID { get; private set; }

        public ObjIndex(int tid, int rid)
            : this()
        {
            TempletID = tid;
            RecordID = rid;
        }
    }
}
