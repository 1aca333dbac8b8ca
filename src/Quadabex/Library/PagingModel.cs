/*
 * Holds the paging state of one table query and turns it into an SQL ORDER BY, LIMIT and OFFSET
 * tail.
 */
namespace Quadabex.Library
{
    /// <summary>
    /// One page of a table: Page is 1-based.
    /// </summary>
    public class PagingModel
    {
        public int TotalItems { get; set; }

        public int PageSize { get; set; }

        public int Page { get; set; } = 1;

        /// <summary>
        /// Rounds up, so 25 items at 10 a page give (25 + 9) / 10 = 3 pages.
        /// </summary>
        public int TotalPagesAvailable => PageSize <= 0 ? 0 : (TotalItems + PageSize - 1) / PageSize;

        public string GetCurrentPageSqlStatement(string orderByColumn)
        {
            // Page 3 at size 10 skips (3 - 1) * 10 = 20 rows.
            return $"ORDER BY {orderByColumn} LIMIT {PageSize} OFFSET {(Page - 1) * PageSize}";
        }
    }
}
