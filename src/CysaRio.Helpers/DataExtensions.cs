/*
 * Null-tolerant checks on ADO.NET data: a null or rowless table counts as empty, and a column the
 * row's table lacks counts as null.
 */
using System.Data;

namespace CysaRio.Helpers
{
    public static class DataExtensions
    {
        public static bool IsNullOrEmpty(this DataTable table)
        {
            return table == null || table.Rows.Count == 0;
        }

        public static bool IsNullOrMissing(this DataRow row, string column)
        {
            return !row.Table.Columns.Contains(column) || row.IsNull(column);
        }
    }
}
