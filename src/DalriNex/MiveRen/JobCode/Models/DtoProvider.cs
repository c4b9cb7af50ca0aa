/*
 * Converts entity objects into DTO objects by handing the entity to a constructor of the requested
 * DTO type. Each public ToDTO overload limits which DTO interfaces are allowed for one entity type
 * and forwards to one shared helper. That helper wraps any construction failure in DtoException,
 * which names both the source and target types.
 */
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Models.Users.Grant;
using DalriNex.MiveRen.JobCode.Models.Users.Role;

namespace DalriNex.MiveRen.JobCode.Models
{
    public class DtoException : Exception
    {
        /// <summary>
        /// The inner exception keeps the original reflection failure, so the cause stays visible
        /// under this generic message.
        /// </summary>
        public DtoException(Type from, Type to, Exception? innerEx = null) : base("Failed to create DTO instance of type "+ to.FullName + " from type "+from.FullName, innerEx) { }
    }

    public static class DtoProvider
    {
        public static T ToDTO<T>(this Email entity) where T : Models.Users.Role.IEmailDTO, new() => _ToDTO<T, Email>(entity);

        public static T ToDTO<T>(this User entity) where T : Models.Users.User.IUserDTO, new() => _ToDTO<T, User>(entity);

        public static T ToDTO<T>(this Role entity) where T : Models.Users.Role.IRoleDTO, new() => _ToDTO<T, Role>(entity);

        public static T ToDTO<T>(this Grant entity) where T : IGrantDTO, new() => _ToDTO<T, Grant>(entity);

        public static T ToDTO<T>(this GlobalParameter entity) where T : Models.Users.Role.IGlobalParameterDTO, new() => _ToDTO<T, GlobalParameter>(entity);

        private static T _ToDTO<T, S>(S entity)
            where T : new()
        {
            try
            {
                // Activator looks for a public constructor of T that takes the entity as its only
                // argument; if there is none, or that constructor throws, the failure is caught
                // below.
                return (T)Activator.CreateInstance(typeof(T), [entity])!;
            }
            catch (Exception ex)
            {
                throw new DtoException(typeof(S), typeof(T), ex);
            }
        }
    }
}
