namespace DalriNex.MiveRen.JobCode.Models.Users.Role;

/// <summary>
/// A DTO built from a Context.Communication.Email.Email (see DtoProvider).
/// </summary>
public interface IEmailDTO
{
}
