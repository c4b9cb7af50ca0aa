namespace DalriNex.MiveRen.JobCode.Models.Users.User;

/// <summary>
/// A DTO built from a Context.Users.User (see DtoProvider).
/// </summary>
public interface IUserDTO
{
}
