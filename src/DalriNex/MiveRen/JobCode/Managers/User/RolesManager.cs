/*
 * Manages roles, each carrying a numeric level and a set of grants, with create, read, update,
 * delete and grant-assignment operations over the role and grant tables. A smaller level number
 * means a more powerful role, and a caller's level is the smallest level among the roles they
 * hold. Every operation first works out that level, then compares it with the target role before
 * it changes anything. Each change is saved with the caller's id and then announced through a
 * static event that is tagged with a webhook event name and payload type.
 */
using DalriNex.Security;
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.DataDefs;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.Context.Webhooks;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using static DalriNex.MiveRen.JobCode.Dependancies.QueryableEx;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using DalriNex.MiveRen.JobCode.Models.Users;
using System.Reflection;
using Role = DalriNex.MiveRen.Context.Users.Role;
using Grant = DalriNex.MiveRen.Context.Users.Grant;
using RoleDefs = DalriNex.MiveRen.Context.DataDefs.Role;

namespace DalriNex.MiveRen.JobCode.Managers.User
{
    public class RolesManager
    {
        /// <summary>
        /// Protected so subclasses can reuse the same context; every query and SaveChanges call in
        /// this class goes through it.
        /// </summary>
        protected EvoDbContext _dbContext;
        protected IHash _hash;
        protected ModelValidator _modelValidator;

        /// <summary>
        /// Static events are shared by all RolesManager instances, so a handler subscribed once
        /// sees changes made by any instance. The attribute pairs each event with a webhook event
        /// name and the DTO type used for its payload.
        /// </summary>
        [EvoWebhookEventType("RoleCreate", typeof(JobCode.Models.Users.Role.WebhookDTO))]
        public static event EventHandler<RoleEventArg>? RoleCreatedHandler;
        [EvoWebhookEventType("RoleModified", typeof(JobCode.Models.Users.Role.WebhookDTO))]
        public static event EventHandler<RoleEventArg>? RoleModifiedHandler;
        [EvoWebhookEventType("RoleGrantsChange", typeof(JobCode.Models.Users.Role.WebhookDTO))]
        public static event EventHandler<RoleEventArg>? RoleGrantsChange;
        
        /// <summary>
        /// Public helpers so code outside this class can raise the same events; the
        /// null-conditional call makes raising safe when nobody has subscribed.
        /// </summary>
        public static void InvokeRoleCreated(object? sender, RoleEventArg args)
            => RoleCreatedHandler?.Invoke(sender, args);
        public static void InvokeRoleModified(object? sender, RoleEventArg args)
            => RoleModifiedHandler?.Invoke(sender, args);
        public static void InvokeRoleGrantsChange(object? sender, RoleEventArg args)
            => RoleGrantsChange?.Invoke(sender, args);

        public RolesManager(EvoDbContext dbContext, IHash hash, ModelValidator modelValidator)
        {
            _dbContext = dbContext;
            _hash = hash;
            _modelValidator = modelValidator;
        }

        //C
        public virtual Role CreateRole(JobCode.Models.Users.Role.Create data, long currentUserId)
        {
            // Validation runs before any database access, so a malformed model fails with
            // MODEL_ERROR, not with an access or lookup error.
            IEnumerable<string> errors = _modelValidator.Validate(data);
            if (errors.Count() > 0)
                throw new JobException(errors, JobException.TypeError.MODEL_ERROR);

            uint currentUserLevel = GetCurrentUserRoleLevel(currentUserId);

            if (data.Level == 0)
                throw new JobException("Level must be greater than 0", JobException.TypeError.MODEL_ERROR);

            // The new role must sit strictly below the caller. A caller at level 2 may create
            // level 3 but not level 2.
            if (currentUserLevel >= data.Level!)
                throw new JobException("Level must be greater than logged user role level", JobException.TypeError.ACCESS_DENIED);

            // Codes act as the role's external key. Every other method looks roles up by Code.
            if (_dbContext.Roles.Any(u => u.Code == data.Code))
                throw new JobException("Role code already exist", JobException.TypeError.CONFLICT);

            Role newRole = new Role()
            {
                Code = data.Code,
                Level = data.Level ?? 0,
                Label = data.Label,
                CanAdminItself = data.CanAdminItself
            };

            // Missing codes are gathered rather than thrown one at a time, so the error lists all
            // of them. Each code costs one Grants query.
            List<string> unknownGrants = new List<string>();
            if(data.Grants != null && data.Grants.Count > 0)
            {
                newRole.Grants = new List<Grant>();
                foreach(string grant in data.Grants)
                {
                    Grant? dbGrant = _dbContext.Grants.FirstOrDefault(gr => gr.Code.Equals(grant));
                    if (dbGrant == null)
                    {
                        unknownGrants.Add(grant);
                    }
                    else
                    {
                        newRole.Grants.Add(dbGrant);
                    }
                }
            }

            if (unknownGrants.Count > 0)
                throw new JobException($"Grants {String.Join(", ", unknownGrants)} not found", JobException.TypeError.MODEL_ERROR);

            // Audit fields are stamped before Add so they go out in the same SaveChanges.
            newRole.MarkCreated(currentUserId);

            _dbContext.Roles.Add(newRole);
            _dbContext.SaveChanges(currentUserId);

            // The event fires only after SaveChanges succeeds. A failed save throws first and no
            // handler runs.
            InvokeRoleCreated(this, new RoleEventArg()
            {
                Instance = newRole,
                TrackedInstance = true,
                Code = newRole.Code,
                Op = RoleEventArg.Operation.CREATION
            });

            return newRole;
        }

        /// <summary>
        /// Sort keys accepted by FetchAllRoles: the orderby string is matched against "code",
        /// "level" or "label". The setter is protected, so a subclass can swap the list.
        /// </summary>
        public static OrderByDef<Role>[] FetchAllRoles_OrderBy { get; protected set; } = new OrderByDef<Role>[]
        {
            new OrderByDef<Role>("code", r => r.Code, null),
            new OrderByDef<Role>("level", r => r.Level, null),
            new OrderByDef<Role>("label", r => r.Label, null)
        };

        public virtual Role FetchRole(string code, long currentUserId)
        {
            Role r = _dbContext.Roles.Where(r => r.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);

            // Level 0 bypasses the check. Otherwise a caller can only read roles at or below their
            // own rank. A caller at 3 can read role 5 but not role 2.
            if (userLevel > r.Level && userLevel != 0)
            {
                throw new JobException("Current user not allowed to fetch this role", JobException.TypeError.ACCESS_DENIED);
            }

            return r;
        }

        /// <summary>
        /// Pagination is passed by ref so Paged can write back into the caller's value.
        /// </summary>
        public virtual List<Role> FetchAllRoles(long currentUserId, 
            ref Pagination pagination, 
            string? orderby = null, string? order = null, SearchQuery? search = null)
        {
            uint currentUserRoleLevel = GetCurrentUserRoleLevel(currentUserId);

            // The level filter mirrors FetchRole's check. Search matches a case-insensitive
            // substring of Code, built as a LIKE pattern with % on both sides.
            return _dbContext.Roles.Where(r => (r.Level >= currentUserRoleLevel || currentUserRoleLevel == 0))
                .Search(search, a => EF.Functions.Like(a.Code.ToLower(), $"%{search!.Content.ToLower()}%"))
                .ApplyOrderBy(FetchAllRoles_OrderBy, orderby, order)
                .Paged(ref pagination)
                .ToList();
        }

        public virtual List<Grant> FetchRoleGrants(string code, long currentUserId)
        {
            // Include loads the grant collection in the same query. Without it, r.Grants would not
            // be populated.
            Role r = _dbContext.Roles
                .Include(r => r.Grants)
                .Where(r => r.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);

            if (userLevel > r.Level && userLevel != 0)
            {
                throw new JobException("Current user not allowed to fetch this role", JobException.TypeError.ACCESS_DENIED);
            }

            // Returns a new list, so callers changing it do not touch the tracked collection. A
            // null collection gives an empty list.
            return r.Grants?.ToList() ?? new List<Grant>();
        }

        //U
        public virtual void UpdateRole(string code, JobCode.Models.Users.Role.Update data, long currentUserId)
        {
            IEnumerable<string> errors = _modelValidator.Validate(data);

            if (errors.Any())
                throw new JobException(errors, JobException.TypeError.MODEL_ERROR);

            // Unlike the fetch methods, there is no level-0 bypass here. The level checks below
            // compare directly.
            uint currentUserLevel = GetCurrentUserRoleLevel(currentUserId);

            if (data.Level == 0)
                throw new JobException("Role level must be greater than 0", JobException.TypeError.MODEL_ERROR);

            // Unlike CreateRole, an equal level is accepted here, so a caller at level 2 may keep
            // a role at level 2.
            if (currentUserLevel > data.Level)
                throw new JobException("Role level must be greater than logged user role level", JobException.TypeError.ACCESS_DENIED);

            Role? role = _dbContext.Roles
                .Include(r => r.Grants)
                .Where(r => r.Code == code).FirstOrDefault();

            if (role == null)
                throw new JobException($"Role {code} not found.", JobException.TypeError.RESSOURCE_NOT_FOUND);

            // A caller may edit a role at their own level only if that role has CanAdminItself
            // set.
            if (currentUserLevel == role.Level && !role.CanAdminItself)
                throw new JobException("You cannot update a role equal to your own role", JobException.TypeError.ACCESS_DENIED);

            // The target role's current level is checked as well as the requested one, so a caller
            // at 3 cannot edit a level-2 role, even to keep it at 3 or above.
            if (role.Level < currentUserLevel)
                throw new JobException("Role level must be greater than logged user role level", JobException.TypeError.ACCESS_DENIED);

            // Only Label and Level change. Code and CanAdminItself are left as they were.
            role.Label = data.Label.Trim();
            role.Level = (uint)data.Level!;

            role.MarkModified(currentUserId);

            _dbContext.SaveChanges(currentUserId);

            InvokeRoleModified(this, new RoleEventArg()
            {
                Instance = role,
                TrackedInstance = true,
                Code = role.Code,
                Op = RoleEventArg.Operation.MUTATION
            });
        }


        //T
        public virtual void UpdateRoleGrants(string code, List<string> newGrants, long currentUserId)
        {
            if(newGrants == null)
            {
                throw new JobException($"Grants must not be null", JobException.TypeError.MODEL_ERROR);
            }

            Role? role = _dbContext.Roles
                .Include(r => r.Grants)
                .Where(r => r.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            // Snapshot taken before any change, so the events can report the previous grants in
            // Data.
            Grant[] oldGrants = role.Grants!.ToArray();

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);

            if (userLevel > role.Level && userLevel != 0)
            {
                throw new JobException("Current user not allowed to update this role", JobException.TypeError.ACCESS_DENIED);
            }

            // The caller's grants are the union over all of their roles, whatever the level. Every
            // requested code must be among them.
            List<Grant> currentGrants = GetCurrentUserGrants(currentUserId);
            if(newGrants.Where(g => !currentGrants.Select(cg => cg.Code).Contains(g)).Any())
            {
                throw new JobException("Current user not allowed to add those grants", JobException.TypeError.ACCESS_DENIED);
            }

            if(newGrants.Count == 0 && role.Grants != null)
            {
                role.Grants.Clear();
            }

            // The whole Grants table is loaded once, and both the existence check and the final
            // selection run in memory.
            List<Grant> dbGrants = _dbContext.Grants.ToList();
            if (newGrants.Where(g => !dbGrants.Select(dg => dg.Code).Contains(g)).Any())
            {
                throw new JobException("Not all grants exists", JobException.TypeError.MODEL_ERROR);
            }

            // IntersectBy keeps dbGrants whose Code appears in newGrants, in dbGrants order, one
            // per code. For example, newGrants ["b","a","b"] with dbGrants [a,b,c] gives [a,b].
            List<Grant> finalGrants = dbGrants.IntersectBy(newGrants, g => g.Code).ToList();

            // The role's grant set is replaced wholesale, so any grant missing from newGrants is
            // dropped.
            role.Grants = finalGrants;

            _dbContext.SaveChanges(currentUserId);

            // Two events are raised for the same change. Both carry CHANGE_GRANTS and the old
            // grants; subscribers to either will see it.
            InvokeRoleModified(this, new RoleEventArg()
            {
                Instance = role,
                TrackedInstance = true,
                Code = role.Code,
                Op = RoleEventArg.Operation.CHANGE_GRANTS,
                Data = oldGrants
            });
            InvokeRoleGrantsChange(this, new RoleEventArg()
            {
                Instance = role,
                TrackedInstance = true,
                Code = role.Code,
                Op = RoleEventArg.Operation.CHANGE_GRANTS,
                Data = oldGrants
            });
        }

        

        public virtual void AddGrantToRole(string code, string grant, long currentUserId)
        {
            Role? role = _dbContext.Roles
                .Include(r => r.Grants)
                .Where(r => r.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            Grant[] oldGrants = role.Grants!.ToArray();

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);

            if (userLevel > role.Level && userLevel != 0)
            {
                throw new JobException("Current user not allowed to update this role", JobException.TypeError.ACCESS_DENIED);
            }

            // The caller can only hand out a grant that one of their own roles already holds.
            if(!GetCurrentUserGrants(currentUserId).Select(cg => cg.Code).Contains(grant))
            {
                throw new JobException("Current user not allowed to add this grant", JobException.TypeError.ACCESS_DENIED);
            }

            if (grant == null)
            {
                throw new JobException("Grant must not be null", JobException.TypeError.MODEL_ERROR);
            }

            Grant? dbGrant = _dbContext.Grants.FirstOrDefault(g => g.Code == grant);

            if (dbGrant == null)
            {
                throw new JobException($"{grant} grant not exists", JobException.TypeError.MODEL_ERROR);
            }

            // Only RoleModifiedHandler is raised after this addition, with Op CHANGE_GRANTS.
            role.Grants!.Add(dbGrant);

            _dbContext.SaveChanges(currentUserId);

            InvokeRoleModified(this, new RoleEventArg()
            {
                Instance = role,
                TrackedInstance = true,
                Code = role.Code,
                Op = RoleEventArg.Operation.CHANGE_GRANTS,
                Data = oldGrants
            });
        }

        //D
        public virtual void DeleteRole(string code, long currentUserId)
        {
            Role r = _dbContext.Roles.Where(u => u.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            uint currentUserLevel = GetCurrentUserRoleLevel(currentUserId);

            // Same self-administration rule as UpdateRole: deleting a role at the caller's own
            // level needs CanAdminItself.
            if (r.Level == currentUserLevel && !r.CanAdminItself)
                throw new JobException("Level must be greater than logged user role level", JobException.TypeError.ACCESS_DENIED);

            if (r.Level < currentUserLevel)
                throw new JobException("Role level must be greater than logged user role level", JobException.TypeError.ACCESS_DENIED);

            // Collects Code from every public static readable property of type RoleDefs.Def on
            // RoleDefs. A role whose code matches one of them cannot be deleted.
            if(typeof(RoleDefs).GetProperties(BindingFlags.Static | BindingFlags.Public)
                .Where(p => p.PropertyType == typeof(RoleDefs.Def) && p.CanRead)
                .Select(p => (RoleDefs.Def)p.GetValue(null)!)
                .Select(b => b.Code)
                .Contains(r.Code))
            {
                throw new JobException("Cannot delete basic role", JobException.TypeError.ACCESS_DENIED);
            }

            // The role is flagged through MarkDeleted and saved. It is never removed from the
            // Roles set here.
            r.MarkDeleted(currentUserId);

            _dbContext.SaveChanges(currentUserId);

            InvokeRoleModified(this, new RoleEventArg()
            {
                Instance = r,
                TrackedInstance = true,
                Code = r.Code,
                Op = RoleEventArg.Operation.DELETION
            });
        }

        /// <summary>
        /// Unlike AddGrantToRole, this does not check that the caller holds the grant being
        /// removed; only the level check applies.
        /// </summary>
        public virtual void RemoveGrantToRole(string code, string grant, long currentUserId)
        {
            Role? role = _dbContext.Roles
                .Include(r => r.Grants)
                .Where(r => r.Code == code).FirstOrDefault()
                ?? throw new JobException($"Role {code} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            Grant[] oldGrants = role.Grants!.ToArray();

            uint userLevel = GetCurrentUserRoleLevel(currentUserId);

            if (userLevel > role.Level && userLevel != 0)
            {
                throw new JobException("Current user not allowed to update this role", JobException.TypeError.ACCESS_DENIED);
            }

            if (grant == null)
            {
                throw new JobException("Grant must not be null", JobException.TypeError.MODEL_ERROR);
            }

            Grant? dbGrant = _dbContext.Grants.FirstOrDefault(g => g.Code == grant);

            if (dbGrant == null)
            {
                throw new JobException($"{grant} grant not exists", JobException.TypeError.MODEL_ERROR);
            }

            // Contains and Remove work on the collection loaded by Include. With a tracking
            // context, the grant fetched above and the one in that collection resolve to the same
            // row instance.
            if (!role.Grants.Contains(dbGrant))
            {
                throw new JobException($"{grant} already removed from role {code}", JobException.TypeError.MODEL_ERROR);
            }

            role.Grants.Remove(dbGrant);

            _dbContext.SaveChanges(currentUserId);

            InvokeRoleModified(this, new RoleEventArg()
            {
                Instance = role,
                TrackedInstance = true,
                Code = role.Code,
                Op = RoleEventArg.Operation.CHANGE_GRANTS,
                Data = oldGrants
            });
        }

        /// <summary>
        /// Takes the smallest level among all roles linked to the user. Roles at 2 and 5 give 2.
        /// The cast to uint? makes Min return null when the user has no role, which is turned into
        /// ACCESS_DENIED.
        /// </summary>
        protected uint GetCurrentUserRoleLevel(long currentUserId)
        {
            uint? level = _dbContext.Roles
                .Where(r => r.Users!.Any(u => u.Id == currentUserId))
                .Select(r => (uint?)r.Level)
                .Min();

            return level ?? throw new JobException("Current user has no role", JobException.TypeError.ACCESS_DENIED);
        }

        /// <summary>
        /// One entry per role-grant link, so a grant held through two roles appears twice. Callers
        /// only test membership, so duplicates do no harm.
        /// </summary>
        protected List<Grant> GetCurrentUserGrants(long currentUserId)
        {
            return _dbContext.Roles
                .Where(r => r.Users!.Any(u => u.Id == currentUserId))
                .SelectMany(r => r.Grants!)
                .ToList();
        }

        /// <summary>
        /// Payload for all role events. Instance is the tracked entity after the change, and Code
        /// repeats its key. For grant operations, Data holds the grant array as it was before the
        /// change.
        /// </summary>
        public class RoleEventArg : EventArgs
        {
            public Role Instance { get; set; }
            /// <summary>
            /// Set to true by every raise in this class, telling handlers that Instance is still
            /// attached to the context.
            /// </summary>
            public bool TrackedInstance { get; set; }
            public string Code { get; set; }
            public Operation Op { get; set; }
            public object? Data { get; set; }

            public enum Operation
            {
                CREATION, MUTATION, DELETION, CHANGE_GRANTS
            }
        }
    }
}
