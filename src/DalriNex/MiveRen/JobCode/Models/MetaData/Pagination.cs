/*
 * Holds paging state that a query helper fills in, and turns it into metadata entries and a
 * key/value dictionary.
 */
namespace DalriNex.MiveRen.JobCode.Models.MetaData;

public class Pagination : IMeta
{
    private int? _page;
    /// <summary>
    /// Any value below 1, such as 0 or -5, is stored as 1. Null stays null and is later read as
    /// page 1.
    /// </summary>
    public int? Page { get => _page; set => _page = value < 1 ? 1 : value; }
    
    /// <summary>
    /// The default of -1, or any limit of zero or less, means no paging, so PageCount is 1.
    /// </summary>
    public int Limit { get; set; } = -1;
    
    public int PageSize { get; set; }
    
    public int Total { get; set; }
    
    /// <summary>
    /// Rounds up. For example, Total 51 with Limit 25 gives ceil(2.04) = 3 pages. A zero total also
    /// gives 1 page.
    /// </summary>
    public int PageCount => Limit > 0 && Total > 0
        ? (int)Math.Ceiling(Total / (double)Limit)
        : 1;

    public Pagination() { }

    public Pagination(int? page, int? limit)
    {
        Page = page;
        // A null limit falls back to -1, which turns paging off.
        Limit = limit ?? -1;
    }

    public Dictionary<string, string> GenerateDictionary()
    {
        // ToDictionary throws on duplicate keys, so each entry below needs its own key.
        return GenerateMetaInfos().ToDictionary(m => m.Key, m => m.Value);
    }
    
    public IList<IMeta.MetaInfo> GenerateMetaInfos()
    {
        // The entries come out in the order Page, Page-Size, Page-Count, Total.
        return
        [
            new IMeta.MetaInfo
            {
                Key = "Page",
                Value = (Page ?? 1).ToString(),
                Description = "Current sent page of data",
                Type = "Integer"
            },
            new IMeta.MetaInfo
            {
                Key = "Page-Size",
                Value = PageSize.ToString(),
                Description = "Current page number of elements (can be lower that limit in last page)",
                Type = "Integer"
            },
            new IMeta.MetaInfo
            {
                Key = "Page-Count",
                Value = PageCount.ToString(),
                Description = "Count of pages of data",
                Type = "Integer"
            },
            new IMeta.MetaInfo
            {
                Key = "Total",
                Value = Total.ToString(),
                Description = "Total count of elements",
                Type = "Integer"
            }
        ];
    }
}
