/*
 * Applies a Pagination to a query and writes the total row count and the current page size back
 * into the caller's object.
 */
using Microsoft.EntityFrameworkCore;

namespace DalriNex.MiveRen.JobCode.Models.MetaData
{
    public static class PaginationExtensions
    {
        public static IQueryable<T> Paged<T>(this IQueryable<T> query, ref Pagination pagination)
        {
            // Because the parameter is passed by ref, a caller's null is replaced with a new
            // Pagination that the caller also sees.
            pagination ??= new Pagination();
            // Counting before Skip/Take makes Total cover every row.
            pagination.Total = query.Count();
            
            if (pagination.Limit <= 0)
            {
                pagination.PageSize = pagination.Total;
                return query;
            }

            // For example, page 3 with Limit 25 skips 50 rows and takes 25.
            query = query
                .Skip(((pagination.Page ?? 1) - 1) * pagination.Limit)
                .Take(pagination.Limit);
            // The last page may hold fewer rows than Limit.
            pagination.PageSize = query.Count();

            return query;
        }
    }
}
