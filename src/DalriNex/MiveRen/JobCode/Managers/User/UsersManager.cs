/*
 * Manages user accounts in EvoDbContext: creation, login by identifier and password, lookups,
 * paged listing, updates, role and password changes, soft deletion and password reset by token.
 * Mutating methods validate the input, check the caller's rank through role levels, save with the
 * acting user's id, and then raise a static event. A smaller level number means a higher rank, and
 * level 0 is the top. Passwords are stored as hash and salt joined by "||", and login splits on
 * that separator. The protected helpers at the end hold the level rules that the public methods
 * share.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.Security;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Webhooks;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Managers.Communication.Emails;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using DalriNex.MiveRen.JobCode.Models.Users;

namespace DalriNex.MiveRen.JobCode.Managers.User;

public class UsersManager
{
  // Events
  public class UserEventArg : EventArgs
  {
    /// <summary>
    /// Tags what happened to the user. DELETION, CHANGE_ROLES and CHANGE_PASSWORD are all sent
    /// through UserModifiedHandler, not through an event of their own.
    /// </summary>
    public enum Operation
    {
      CREATION = 0,
      MUTATION = 1,
      DELETION = 2,
      CHANGE_ROLES = 3,
      CHANGE_PASSWORD = 4
    }
    
    public Context.Users.User Instance { get; set; }
    /// <summary>
    /// Every raise in this class sets this to true and passes the entity that _dbContext loaded or
    /// added.
    /// </summary>
    public bool TrackedInstance { get; set; }
    public long Id { get; set; }

    public Operation Op { get; set; }
  }
  
  /// <summary>
  /// Maps orderby keys to sort keys. "fullname" and "username" select FirstName and nest a second
  /// definition on LastName. "name" and "firstname" both select FirstName.
  /// </summary>
  public static OrderByDef<Context.Users.User>[] FetchAllUsers_OrderBy { get; protected set; } =
    new OrderByDef<Context.Users.User>[]
    {
      new(new[] { "fullname", "username" }, u => u.FirstName,
        new OrderByDef<Context.Users.User>(new[] { "fullname", "username" }, u => u.LastName)),
      new(new[] { "name", "firstname" }, u => u.FirstName),
      new("lastname", u => u.LastName),
      new("email", u => u.Email),
      new("identifier", u => u.Identifier)
    };

  [EvoWebhookEventType("UserCreated", typeof(Models.Users.User.WebhookDTO))]
  public static event EventHandler<UserEventArg> UserCreatedHandler;

  [EvoWebhookEventType("UserModified", typeof(Models.Users.User.WebhookDTO))]
  public static event EventHandler<UserEventArg> UserModifiedHandler;
  /// <summary>
  /// The events are static, so subscribers see changes made through any instance. Every caller
  /// raises them after SaveChanges, so Id is already set.
  /// </summary>
  public static void InvokeUserCreated(object sender, UserEventArg args) => UserCreatedHandler?.Invoke(sender, args);

  public static void InvokeUserModified(object sender, UserEventArg args) =>
    UserModifiedHandler?.Invoke(sender, args);
  
  /// <summary>
  /// All four are supplied once by the constructor and shared by every method.
  /// </summary>
  protected EvoDbContext _dbContext;
  protected IHash _hash;
  protected ModelValidator _modelValidator;
  protected EmailsManager _emailsManager;
  
  public UsersManager(EvoDbContext dbContext, IHash hash, ModelValidator modelValidator, EmailsManager emailsManager)
  {
    _dbContext = dbContext;
    _hash = hash;
    _modelValidator = modelValidator;
    _emailsManager = emailsManager;
  }

  /// <summary>
  /// Checks run in this order: model rules, email format, then a conflict against non-deleted
  /// users, then the password if one was given. The first failure throws before anything is added.
  /// </summary>
  public virtual Context.Users.User CreateUser(Models.Users.User.Create data, long currentUserId)
  {
    IEnumerable<string> errors = _modelValidator.Validate(data);
    if (errors.Count() > 0)
    {
      throw new JobException(errors, JobException.TypeError.MODEL_ERROR);
    }
    
    if (!_modelValidator.ValidateEmail(data.Email))
    {
      throw new JobException("Email invalide", JobException.TypeError.MODEL_ERROR);
    }
    
    // Both the raw and the normalized email and identifier are compared. Deleted accounts are
    // ignored, so their values can be reused.
    if (_dbContext.Users.Any(u => !u.Deleted && (u.Identifier == data.Identifier || u.Email == data.Email || u.NormalizedEmail == StringEx.EvoNormalize(data.Email) || u.NormalizedIdentifier == StringEx.EvoNormalize(data.Identifier))))
    {
      throw new JobException("Email or Identifier already in user", JobException.TypeError.CONFLICT);
    }
    
    if (!string.IsNullOrWhiteSpace(data.Password) && !_modelValidator.ValidatePassword(data.Password))
    {
      throw new JobException("Password invalide", JobException.TypeError.MODEL_ERROR);
    }

    // A blank password is replaced by a random value from StringEx.GenerateRandom(32), so the
    // account still gets a hash. The reset-token flow can set a real password later.
    var password = string.IsNullOrWhiteSpace(data.Password) ? StringEx.GenerateRandom(32) : data.Password;
    (string hash, string salt) = _hash.Hash(password);
    
    var user = new Context.Users.User()
    {
      FirstName = data.FirstName,
      LastName = data.LastName,
      Email = data.Email,
      Identifier = data.Identifier,
      Password = hash + "||" + salt,
      NormalizedEmail = StringEx.EvoNormalize(data.Email),
      NormalizedIdentifier = StringEx.EvoNormalize(data.Identifier),
      CanLogIn = data.CanLogIn
    };

    // A null or empty role list comes back as an empty list, so user.Roles is left unset. Any
    // unknown role or one ranked above the caller throws before the user is added.
    List<Role> roles = CheckNewUserRolesPermission(data.Roles, currentUserId);

    if (roles != null && roles.Count > 0)
    {
      user.Roles = roles;
    }
    
    user.CanLogIn = data.CanLogIn;

    _dbContext.Users.Add(user);
    // The acting user's id is passed to SaveChanges. The generated user.Id is only available after
    // this call.
    _dbContext.SaveChanges(currentUserId);
    
    InvokeUserCreated(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.CREATION
    });

    return user;
  }

  /// <summary>
  /// The input is normalized before any comparison. A raw Identifier or Email column therefore
  /// matches only if it already equals the normalized form. With emailAsIdentifier false, only the
  /// identifier columns are searched. CanLogIn is checked after the password, so a blocked account
  /// with a wrong password still gets "Login or password invalid".
  /// </summary>
  public virtual Context.Users.User GetUserByIdentifierPassword(string identifier, string password, bool emailAsIdentifier = true)
  {
    var normalizedIdentifier = StringEx.EvoNormalize(identifier);
    // Several accounts can match the identifier or email, so the password is checked in memory and
    // the first account whose hash matches wins. Deleted accounts are left out.
    Context.Users.User? user = _dbContext.Users
      .Include(u => u.Roles)
      .ThenInclude(r => r.Grants)
      .Where(u => !u.Deleted)
      .Where(u => u.Identifier == normalizedIdentifier || u.NormalizedIdentifier == normalizedIdentifier ||
                  (emailAsIdentifier && (u.Email == normalizedIdentifier || u.NormalizedEmail == normalizedIdentifier)))
      .AsEnumerable()
      .FirstOrDefault(u =>
      {
        // This relies on the "hash||salt" layout written by the create, update and reset methods.
        var pass = u.Password.Split("||");
        return _hash.CompareTextAndHash(password, pass[0], pass[1]);
      });
    
    if (user == null)
    {
      throw new JobException("Login or password invalid", JobException.TypeError.ACCESS_DENIED);  
    }
    
    if (!user.CanLogIn)
    {
      throw new JobException("User not allowed to log in", JobException.TypeError.ACCESS_DENIED);
    }
    
    return user;
  }

  public virtual Context.Users.User FetchUserById(long id, long currentUserId)
  {
    // The filter below hides accounts that hold a level-0 role unless the caller is also level 0.
    // A hidden user looks the same as a missing one. For example, a level-1 caller asking for a
    // user with roles at levels 0 and 2 gets not found. Deleted users are not filtered out here.
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
    Context.Users.User? user = _dbContext.Users
      .Where(u => u.Id == id)
      .Where(u => currentUserRoleLevel == 0 || !u.Roles.Any(r => r.Level == 0))
      .FirstOrDefault();

    return user ?? throw new JobException($"User {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
  }

  public virtual bool CheckEmailUniqueness(string email)
  {
    // Only the normalized column is compared, and deleted accounts don't count. True means the
    // email is free.
    return !_dbContext.Users.Any(u => !u.Deleted && u.NormalizedEmail == StringEx.EvoNormalize(email));
  }

  public virtual bool CheckIdentifierUniqueness(string identifier)
  {
    return !_dbContext.Users.Any(u => !u.Deleted && u.NormalizedIdentifier == StringEx.EvoNormalize(identifier));
  }

  public virtual List<Context.Users.Role> FetchRolesForUserId(long id, long currentUserId)
  {
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
    // Include is needed so that Roles is loaded. A user with no roles yields an empty list. The
    // exception is raised only when the user is missing or hidden by the level-0 rule.
    List<Context.Users.Role>? roles = _dbContext.Users
      .Include(u => u.Roles)
      .Where(u => u.Id == id)
      .Where(u => currentUserRoleLevel == 0 || !u.Roles.Any(r => r.Level == 0))
      .FirstOrDefault()?.Roles
      .ToList();

    return roles ?? throw new JobException($"Roles for user {id} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
  }

  /// <summary>
  /// pagination is passed by ref so that Paged can write back into the caller's value. Searching,
  /// the level-0 filter, ordering and paging run in that order in one query. Deleted users are not
  /// excluded.
  /// </summary>
  public virtual List<Context.Users.User> FetchAllUsers(long currentUserId, ref Pagination pagination, string? orderby = null,
    string? order = null, QueryableEx.SearchQuery? search = null)
  {
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
    
    return _dbContext.Users
      .Include(u => u.Roles)
      .ThenInclude(r => r.Grants)
      .Search(search, a => EF.Functions.Like(a.FirstName.ToLower(), string.Format("%{0}%", search!.Content.ToLower())) ||
                           EF.Functions.Like(a.LastName.ToLower(), string.Format("%{0}%", search!.Content.ToLower())) ||
                           EF.Functions.Like(a.Identifier.ToLower(), string.Format("%{0}%", search!.Content.ToLower())))
      .Where(u => currentUserRoleLevel == 0 || !u.Roles.Any(r => r.Level == 0))
      .ApplyOrderBy(FetchAllUsers_OrderBy, orderby, order).Paged(ref pagination)
      .ToList();
  }

  public virtual void UpdateUser(Models.Users.User.Update data, long currentUserId)
  {
    IEnumerable<string> errors = _modelValidator.Validate(data);
    if (errors.Count() > 0)
    {
      throw new JobException(errors, JobException.TypeError.MODEL_ERROR);
    }
    
    // The permission check comes before the conflict check. A caller without rights therefore gets
    // access denied, not a conflict.
    Context.Users.User? user = GetUserIfAllowed(data.Id, currentUserId);
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
   
    // The user's own row is excluded, so saving an unchanged email or identifier is not a
    // conflict.
    if (_dbContext.Users.Any(u => !u.Deleted && u.Id != user.Id && (u.Identifier == data.Identifier || u.Email == data.Email || u.NormalizedEmail == StringEx.EvoNormalize(data.Email) || u.NormalizedIdentifier == StringEx.EvoNormalize(data.Identifier))))
    {
      throw new JobException("Email or Identifier already in user", JobException.TypeError.CONFLICT);
    }

    // Email is replaced only when a non-blank value is given. First name, last name, identifier
    // and CanLogIn are always overwritten.
    if (!string.IsNullOrWhiteSpace(data.Email))
    {
      user.Email = data.Email;
      user.NormalizedEmail = StringEx.EvoNormalize(data.Email);
    }
    
    if (!string.IsNullOrWhiteSpace(data.Password) && !_modelValidator.ValidatePassword(data.Password))
    {
      throw new JobException("Password invalide", JobException.TypeError.MODEL_ERROR);
    }

    // The password is rehashed only when one is given. A blank value keeps the current hash.
    if (!string.IsNullOrWhiteSpace(data.Password))
    {
      (string hash, string salt) = _hash.Hash(data.Password);
      user.Password = hash + "||" + salt;
    }


    user.FirstName = data.FirstName;
    user.LastName = data.LastName;
    user.Identifier = data.Identifier;
    user.NormalizedIdentifier = StringEx.EvoNormalize(data.Identifier);
    user.CanLogIn = data.CanLogIn;
    
    _dbContext.SaveChanges(currentUserId);
    
    InvokeUserModified(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.MUTATION
    });
  }

  public virtual void UpdateUserRoles(long id, List<string> roles, long currentUserId)
  {
    Context.Users.User? user = GetUserIfAllowed(id, currentUserId);
    
    // The whole role set is replaced. A null or empty list clears every role, because the helper
    // returns an empty list. The Include in GetUserIfAllowed loads the old set so it can be
    // replaced.
    user.Roles = CheckNewUserRolesPermission(roles, currentUserId);
    
    _dbContext.SaveChanges(currentUserId);
    
    InvokeUserModified(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.CHANGE_ROLES
    });
  }

  public virtual void UpdateUserPassword(long id, string password, long currentUserId)
  {
    Context.Users.User? user = GetUserIfAllowed(id, currentUserId);

    // The password is validated before the blank check, so whether a blank value gets through
    // depends on ValidatePassword.
    if (!_modelValidator.ValidatePassword(password))
    {
      throw new JobException("Password invalide", JobException.TypeError.MODEL_ERROR);
    }

    if (!string.IsNullOrWhiteSpace(password))
    {
      (string hash, string salt) = _hash.Hash(password);
      user.Password = hash + "||" + salt;
    }
    
    _dbContext.SaveChanges(currentUserId);


    InvokeUserModified(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.CHANGE_PASSWORD
    });
  }
  
  public virtual void DeleteUser(long id, long currentUserId)
  {
    Context.Users.User? user = GetUserIfAllowed(id, currentUserId);
    // The row is only marked deleted, not removed. Login, uniqueness checks and reset requests
    // skip it, but FetchUserById and FetchAllUsers still return it.
    user.MarkDeleted(currentUserId);
    
    _dbContext.SaveChanges(currentUserId);

    InvokeUserModified(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.DELETION
    });
  }
  
  // Tokens
  public virtual async Task RequestResetPasswordToken(string email)
  {
    // Deleted accounts are left out, and an unknown email raises not found.
    var user = _dbContext.Users.Where(u => !u.Deleted && (u.Email == email || u.NormalizedEmail == StringEx.EvoNormalize(email)))
      .FirstOrDefault();
    // An unknown email, or one held only by deleted accounts, throws not found. Creating and
    // sending the reset email is left to EmailsManager.
    if (user == null)
    {
      throw new JobException("User " + email + " not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }

    await _emailsManager.RegisterResetPasswordEmail(user, user.Id);
  }

  public virtual Context.Users.User CheckResetPasswordToken(string token)
  {
    // CheckToken.IsValid judges the token on its own, before any database lookup. The stored
    // PasswordRequestToken must then match exactly.
    if (!CheckToken.IsValid(token))
    {
      throw new JobException("Token expired or invalide", JobException.TypeError.ACCESS_DENIED);
    }

    var user = _dbContext.Users.Where(u => u.PasswordRequestToken == token).FirstOrDefault() ??
               throw new JobException("User not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

    return user;
  }

  public virtual Context.Users.User ResetPasswordFromToken(string token, string password)
  {
    if (!CheckToken.IsValid(token))
    {
      throw new JobException("Token expired or invalide", JobException.TypeError.ACCESS_DENIED);
    }

    var user = _dbContext.Users.Where(u => u.PasswordRequestToken == token).FirstOrDefault() ??
               throw new JobException("User not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

    if (!_modelValidator.ValidatePassword(password))
    {
      throw new JobException("Password invalid", JobException.TypeError.MODEL_ERROR);
    }
    
    (string hash, string salt) = _hash.Hash(password);
    user.Password = hash + "||" + salt;
    // Clearing the token makes it single-use. A second reset with the same token finds no user and
    // throws not found.
    user.PasswordRequestToken = null;

    // The user's own id is passed as the actor, since no other user is involved in this flow.
    _dbContext.SaveChanges(user.Id);
    
    InvokeUserModified(this, new UserEventArg()
    {
      Instance = user,
      TrackedInstance = true,
      Id = user.Id,
      Op = UserEventArg.Operation.CHANGE_PASSWORD
    });

    return user;
  }
  
  // Helpers
  // Warning : In the context of miveren, level 0 is higher than level 1. In this case, the lowest level is the higher
  protected uint GetCurrentUserRoleLevel(long currentUserId)
  {
    // Returns the caller's highest rank, which is the smallest level. For example, roles at levels
    // 2 and 5 give 2. First throws if the caller doesn't exist, and Min throws if the caller has
    // no roles.
    return _dbContext.Users
      .Include(u => u.Roles)
      .Where(u => u.Id == currentUserId)
      .First()!.Roles
      .Min(r => r.Level);
  }

  /// <summary>
  /// Search a user in database by its Id. Raise error if user is not found or if current user don't have permission to operate on it.
  /// This check is only on the level, it doesn't check "system" roles
  /// </summary>
  /// <returns>The asked user</returns>
  /// <exception cref="JobException"></exception>
  protected Context.Users.User GetUserIfAllowed(long userId, long currentUserId)
  {
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
    Context.Users.User? user = _dbContext.Users
      .Include(u => u.Roles)
      .Where(u => u.Id == userId)
      .FirstOrDefault();

    if (user == null)
    {
      throw new JobException($"User {userId} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
    }

    // Takes the target's highest-ranked role. A target with no roles has none, so any caller may
    // act on it.
    Role? lowerRole = user.Roles?.MinBy(r => r.Level);
    
    if (lowerRole != null)
    {
      // Denies access when the target outranks the caller, or has the same level without
      // CanAdminItself. For a level-1 caller, a target at level 0 is denied, a target at level 1
      // without CanAdminItself is denied, and a target at level 2 is allowed.
      if ((lowerRole.Level == currentUserRoleLevel && !lowerRole.CanAdminItself) ||
          lowerRole.Level < currentUserRoleLevel)
      {
        throw new JobException("You don't have permission to update/delete this user. You can only update/delete users with a lower or equal role.", JobException.TypeError.ACCESS_DENIED);
      }
    }

    return user;
  }

  /// <summary>
  /// Fetch roles by code and return them if current user have enough permission to do this.
  /// </summary>
  /// <returns>List of fetched roles if current user have enough permission</returns>
  /// <exception cref="JobException"></exception>
  protected List<Role> CheckNewUserRolesPermission(List<string> roles, long currentUserId)
  {
    // This runs even when the list is empty, so the caller must still exist and hold a role.
    uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);
    if (roles != null && roles.Count > 0)
    {
      var rolesEntities = _dbContext.Roles.Where(r => roles.Contains(r.Code)).ToList();
      // Except ignores duplicate codes. Any code with no matching role throws, and the message
      // names the first one.
      var diffRoles = roles.Except(rolesEntities.Select(r => r.Code)).ToList();

      if (diffRoles.Count > 0)
      {
        throw new JobException("Some roles don't exist (example: " + diffRoles[0] + ")", JobException.TypeError.ACCESS_DENIED);
      }

      // Every requested level must be at or below the caller's rank. For a level-1 caller, roles
      // at levels 1 and 3 give a minimum of 1, which is allowed. A role at level 0 is refused.
      if (rolesEntities.Min(r => r.Level) >= currentUserRoleLevel)
      {
        return rolesEntities;
      }
      else
      {
        throw new JobException("You don't have permission to add those role", JobException.TypeError.ACCESS_DENIED);
      }
    }

    // A null or empty request yields an empty list, never null.
    return new List<Role>();
  }
}
