namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// A DTO built from a Context.Users.Role (see DtoProvider).
/// </summary>
public interface IRoleDTO
{
}
