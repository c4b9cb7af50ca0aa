/*
 * Query helpers for filtering, random sampling and sorting, most of them applied only when a flag
 * or request string asks for them. OrderByDef links sort keys through Then, and ApplyOrderBy picks
 * a chain by a requested name and applies its keys in order with one direction. OrderByIf returns
 * an ordered query even when it sorts nothing, so ThenByIf calls can always follow it.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace DalriNex.MiveRen.JobCode.Dependancies
{
    /// <summary>
    /// One sort key plus the request names it answers to. Then points to the next, lower-priority
    /// key, and a null Then ends the chain.
    /// </summary>
    public class OrderByDef<TSource>
    {
        public string[] ParameterNames { get; protected set; }

        public Expression<Func<TSource, object>> Expression { get; protected set; }

        public OrderByDef<TSource> Then { get; protected set; }

        public OrderByDef(string parameterName, Expression<Func<TSource, object>> expression, OrderByDef<TSource> then = null)
        {
            ParameterNames = [parameterName];
            Expression = expression;
            Then = then;
        }

        public OrderByDef(string[] parameterNames, Expression<Func<TSource, object>> expression, OrderByDef<TSource> then = null)
        {
            ParameterNames = parameterNames;
            Expression = expression;
            Then = then;
        }
    }

    public static class QueryableEx
    {
        /// <summary>
        /// Orders by a generated Guid key and keeps the first count results.
        /// </summary>
        public static IQueryable<T> Randomize<T>(this IQueryable<T> query, int count)
        {
            return query.OrderBy(x => Guid.NewGuid()).Take(count); //https://stackoverflow.com/questions/21533098/randomize-records-in-entity-framework
        }

        /// <summary>
        /// The leading bool makes this an overload separate from the standard Where. When it is
        /// false, the predicate is ignored.
        /// </summary>
        public static IQueryable<T> Where<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> where)
        {
            return condition ? query.Where(where) : query;
        }

        public class SearchQuery
        {
            public string Content { get; set; }
        }

        public static IQueryable<T> Search<T>(this IQueryable<T> query, SearchQuery search, Expression<Func<T, bool>> where)
        {
            // Only checks that the search text is not null or blank, so the predicate itself must
            // read search.Content.
            return search != null && !string.IsNullOrEmpty(search.Content) && !string.IsNullOrWhiteSpace(search.Content) ? query.Where(where) : query;
        }

        public static IQueryable<TSource> ApplyOrderBy<TSource>(this IQueryable<TSource> query, OrderByDef<TSource>[] orderByDefs, string orderby, string order)
        {
            if (orderby != null)
            {
                // Names match case-insensitively and the first definition listing the name wins.
                // An unknown or null orderby leaves the query unsorted.
                var orderByDef = orderByDefs.FirstOrDefault(o => o.ParameterNames.Select(p => p.ToLower()).Contains(orderby.ToLower()));

                if (orderByDef != null)
                {
                    IOrderedQueryable<TSource> orderedQuery;

                    // Only null or exactly "asc" sorts ascending, so "ASC" sorts descending. The
                    // chosen direction applies to every key in the chain.
                    if (order == null || order == "asc")
                        orderedQuery = query.OrderBy(orderByDef.Expression);
                    else
                        orderedQuery = query.OrderByDescending(orderByDef.Expression);

                    // Each Then key is added with ThenBy, so earlier keys stay primary: a Name
                    // then Date chain sorts by Date only within equal names.
                    do
                    {
                        orderByDef = orderByDef.Then;

						if (orderByDef != null)
                        {
                            if (order == null || order == "asc")
                                orderedQuery = orderedQuery.ThenBy(orderByDef.Expression);
                            else
                                orderedQuery = orderedQuery.ThenByDescending(orderByDef.Expression);
                        }

                    } while (orderByDef != null);

                    query = orderedQuery;
                }
            }

            return query;
        }

        public static IQueryable<TSource> OrderByThen<TSource, TKey>(this IQueryable<TSource> query, bool condition, Tuple<Expression<Func<TSource, TKey>>, string>[] orderByList)
        {
            if(!condition) return query;

            // When condition is true the list needs at least one entry, or indexing throws. Each
            // entry sorts ascending only for exactly "asc".
            var orderBy = orderByList[0];
            var keySelector = orderBy.Item1;
            var orderedQuery = orderBy.Item2.Equals("asc") ? query.OrderBy(keySelector) : query.OrderByDescending(keySelector);

            if(orderByList.Length > 1)
            {
                for (int i = 1; i < orderByList.Length; i++)
                {
                    var orderByThen = orderByList[i];
                    keySelector = orderByThen.Item1;
                    orderedQuery = orderByThen.Item2.Equals("asc") ? orderedQuery.ThenBy(keySelector) : orderedQuery.ThenByDescending(keySelector);
                }
            }

            return orderedQuery;
        }

        public static IOrderedQueryable<TSource> OrderByIf<TSource, TKey>(this IQueryable<TSource> query, bool condition, Expression<Func<TSource, TKey>> orderby, string orderbyType = "asc")
        {
            if (!condition)
                return query as IOrderedQueryable<TSource> ?? query.OrderBy(o => 0);

            if (!orderbyType.Equals("asc"))
                return query.OrderByDescending(orderby);

            return query.OrderBy(orderby);
        }

        public static IOrderedQueryable<TSource> ThenByIf<TSource, TKey>(this IOrderedQueryable<TSource> query, bool condition, Expression<Func<TSource, TKey>> orderby, string orderbyType = "asc")
        {
            if (!condition)
                return query;

            if (!orderbyType.Equals("asc"))
                return query.ThenByDescending(orderby);

            return query.ThenBy(orderby);
        }

        public static IQueryable<TSource> OrderByLowerIf<TSource, TKey>(this IQueryable<TSource> query, string column, string columnValue, Expression<Func<TSource, TKey>> orderby, string orderbyType = "asc")
        {
            // Sorts only when column equals columnValue ignoring case, e.g. "name" against "Name";
            // otherwise the query is returned unchanged.
            if (column == null || columnValue == null || !columnValue.ToLower().Equals(column.ToLower()))
                return query;
            
            return orderbyType.Equals("asc") ? query.OrderBy(orderby) : query.OrderByDescending(orderby);
        }

        public static IQueryable<TSource> ThenByLowerIf<TSource, TKey>(this IOrderedQueryable<TSource> query, string column, string columnValue, Expression<Func<TSource, TKey>> orderby, string orderbyType = "asc")
        {
            // Uses the same case-insensitive name match as OrderByLowerIf, but adds a secondary
            // key to an already ordered query.
            if (column == null || columnValue == null || !columnValue.ToLower().Equals(column.ToLower()))
                return query;

            if (!orderbyType.Equals("asc"))
                return query.ThenByDescending(orderby);

            return query.ThenBy(orderby);
        }
    }
}
