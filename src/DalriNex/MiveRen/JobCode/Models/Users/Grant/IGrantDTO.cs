namespace DalriNex.MiveRen.JobCode.Models.Users.Grant;

/// <summary>
/// A DTO built from a Context.Users.Grant (see DtoProvider).
/// </summary>
public interface IGrantDTO
{
}
