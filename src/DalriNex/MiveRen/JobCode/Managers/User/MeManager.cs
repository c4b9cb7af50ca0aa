/*
 * Reads and updates the account of the calling user, identified by id, through the shared EF Core
 * context. Lookups throw a resource-not-found JobException when no user matches. Both update
 * methods validate input, change the tracked user entity, save with the user's id, then raise
 * UsersManager's user-modified event with the tracked instance.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Models.Users.User;
using DalriNex.MiveRen.JobCode.Models.Users.User.Me;
using DalriNex.Security;

namespace DalriNex.MiveRen.JobCode.Managers.User;

public class MeManager
{
    protected Context.EvoDbContext _dbContext;
    protected IHash _hash;
    protected ModelValidator _modelValidator;


    public MeManager(Context.EvoDbContext dbContext, IHash hash, ModelValidator modelValidator)
    {
        _dbContext = dbContext;
        _hash = hash;
        _modelValidator = modelValidator;
    }



    /// <summary>
    /// Matches on Id alone, so a user flagged Deleted is still returned.
    /// </summary>
    public virtual Context.Users.User FetchMe(long id)
    {
        return _dbContext.Users.FirstOrDefault(u => u.Id == id) ??
               throw new JobException($"User {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }


    /// <summary>
    /// The ?. chain yields null when no user matches, and the ?? turns that into the not-found
    /// exception rather than an empty list.
    /// </summary>
    public virtual List<Role> FetchMyRoles(long id)
    {
        return _dbContext.Users.Include(u => u.Roles).FirstOrDefault(u => u.Id == id)?.Roles?.ToList() ??
               throw new JobException($"User {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }


    /// <summary>
    /// Loads roles and their grants in one query and flattens them, with Distinct dropping repeated
    /// grants so a grant reachable through two roles is listed once.
    /// </summary>
    public virtual List<Grant> FetchMyGrants(long id)
    {
        return _dbContext.Users.Include(u => u.Roles).ThenInclude(r => r.Grants).FirstOrDefault(u => u.Id == id)
                   ?.Roles.SelectMany(r => r.Grants).Distinct().ToList() ??
               throw new JobException($"User {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }



    /// <summary>
    /// Checks run in order (model, user existence, email format, email uniqueness) before any field
    /// is changed, so failing input leaves the user untouched up to that point.
    /// </summary>
    public virtual void UpdateMe(Models.Users.User.Me.Update data, long currentUserId)
    {
        var errors = _modelValidator.Validate(data);
        if (errors.Count() > 0)
        {
            throw new JobException(errors, JobException.TypeError.MODEL_ERROR);
        }

        var user = _dbContext.Users.Find(currentUserId);

        if (user == null)
        {
            throw new JobException($"User {currentUserId} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
        }

        if (!_modelValidator.ValidateEmail(data.Email))
        {
            throw new JobException($"Email invalide", JobException.TypeError.MODEL_ERROR);
        }

        // Users marked Deleted and the user's own row are ignored, so keeping one's current email
        // or reusing a deleted account's email passes.
        if (_dbContext.Users.Any(u => !u.Deleted && u.Id != user.Id && u.Email == data.Email))
        {
            throw new JobException($"Email not available or invalide", JobException.TypeError.CONFLICT);
        }

        user.Email = data.Email;
        user.NormalizedEmail = Dependancies.StringEx.EvoNormalize(data.Email);

        // A blank or whitespace password means keep the current one; only a non-blank value is
        // validated and re-hashed.
        if (!string.IsNullOrWhiteSpace(data.Password) &&
            !_modelValidator.ValidatePassword(data.Password, 8, 1, 1, 1, 1))
        {
            throw new JobException("Password invalide", JobException.TypeError.MODEL_ERROR);
        }
        if (!string.IsNullOrWhiteSpace(data.Password))
        {
            var res = _hash.Hash(data.Password);
            // Stored as hash and salt joined by "||", e.g. "abc||xyz", so the salt can be split
            // back out.
            user.Password = res.Hashed + "||" + res.Salt;
        }

        user.FirstName = data.FirstName;
        user.LastName = data.LastName;

        _dbContext.SaveChanges(currentUserId);
        // Raised only after SaveChanges succeeds, passing the tracked entity with the MUTATION
        // operation.
        UsersManager.InvokeUserModified(this,
            new UsersManager.UserEventArg
            {
                Id = user.Id,
                Instance = user,
                Op = UsersManager.UserEventArg.Operation.MUTATION,
                TrackedInstance = true
            });
    }


    public virtual void UpdateMyPassword(long currentUserId, string password)
    {
        var user = _dbContext.Users.Find(currentUserId);

        if (user == null)
        {
            throw new JobException($"User {currentUserId} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);
        }

        // A blank password leaves the stored one unchanged, yet the save and the CHANGE_PASSWORD
        // event still happen.
        if (!string.IsNullOrWhiteSpace(password))
        {
            if (!_modelValidator.ValidatePassword(password, 8, 1, 1, 1, 1))
            {
                throw new JobException("Password invalide", JobException.TypeError.MODEL_ERROR);
            }
            var res = _hash.Hash(password);
            user.Password = res.Hashed + "||" + res.Salt;
        }


        _dbContext.SaveChanges(currentUserId);
        UsersManager.InvokeUserModified(this,
            new UsersManager.UserEventArg
            {
                Id = user.Id,
                Instance = user,
                Op = UsersManager.UserEventArg.Operation.CHANGE_PASSWORD,
                TrackedInstance = true
            });
    }
}
