/*
 * Reads one directory row by ID through DAL.Comm.Query and maps it to Model.Dir, returning null
 * when no row has that ID.
 */
using System;
using System.Data;

namespace ims.BLL
{
    public static class Dir
    {
        /// <summary>
        /// 目录，不存在时返回null
        /// </summary>
        public static Model.Dir getDirById(int id)
        {
            DataTable dt = DAL.Comm.Query("SELECT ID, DirName FROM Dirs WHERE ID = @p0", id);
            if (dt.Rows.Count == 0)
                return null;
            Model.Dir dir = new Model.Dir();
            dir.ID = Convert.ToInt32(dt.Rows[0]["ID"]);
            dir.DirName = (string)dt.Rows[0]["DirName"];
            return dir;
        }
    }
}
