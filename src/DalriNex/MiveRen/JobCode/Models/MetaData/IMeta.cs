namespace DalriNex.MiveRen.JobCode.Models.MetaData;

/// <summary>
/// Metadata sent beside a result, such as the paging of a list.
/// </summary>
public interface IMeta
{
    public class MetaInfo
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
    }

    Dictionary<string, string> GenerateDictionary();

    IList<MetaInfo> GenerateMetaInfos();
}
