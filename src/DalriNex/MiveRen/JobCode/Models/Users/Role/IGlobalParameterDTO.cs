namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// A DTO built from a Context.Technical.GlobalParameter (see DtoProvider).
/// </summary>
public interface IGlobalParameterDTO
{
}
