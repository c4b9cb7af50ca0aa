using System.Reflection;

namespace DalriNex.MiveRen.Context.DataDefs;

/// <summary>
/// The built-in roles: every public static Def property is seeded by BaseRolesGrantsUsers, and
/// RolesManager refuses to delete them.
/// </summary>
public class Role
{
    public class Def
    {
        public string Code { get; }
        public string Label { get; }
        public List<Grant.Def> Grants { get; }
        public bool CanAdminItself { get; }
        public uint Level { get; }

        public Def(string code, string label, List<Grant.Def> grants, bool canAdminItself, uint level)
        {
            Code = code;
            Label = label;
            Grants = grants;
            CanAdminItself = canAdminItself;
            Level = level;
        }
    }

    /// <summary>
    /// Level 0, with every Grant Def.
    /// </summary>
    public static Def SuperAdmin { get; } = new Def("SUPER_ADMIN", "Super administrator",
        typeof(Grant).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(Grant.Def))
            .Select(p => (Grant.Def)p.GetValue(null))
            .ToList(),
        true, 0);
}
