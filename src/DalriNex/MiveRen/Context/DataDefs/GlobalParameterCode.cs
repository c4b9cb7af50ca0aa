namespace DalriNex.MiveRen.Context.DataDefs;

/// <summary>
/// The codes of the built-in global parameters, which GlobalParameterManager refuses to delete.
/// </summary>
public class GlobalParameterCode
{
    public class Def
    {
        public string Code { get; }

        public Def(string code)
        {
            Code = code;
        }
    }

    public static Def Language { get; } = new Def("LANGUAGE");
    public static Def DefaultGridLimit { get; } = new Def("DEFAULT_GRID_LIMIT");
}
