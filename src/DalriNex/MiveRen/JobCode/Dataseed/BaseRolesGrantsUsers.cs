/*
 * Seeds grants, roles and a first super-admin user from the public static definition properties of
 * two reference types, all inside one database transaction. Grants are inserted and saved first,
 * because new roles look their grants up in the database by code. Roles come next, and then each
 * defined role also receives any grant created earlier in the same run. The final SaveChanges and
 * Commit write those role-grant links together with the super-admin user, who is created only when
 * no user holds that role yet.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Managers.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GrantRef = DalriNex.MiveRen.Context.DataDefs.Grant;
using RoleRef = DalriNex.MiveRen.Context.DataDefs.Role;

namespace DalriNex.MiveRen.JobCode.Dataseed
{
    public class BaseRolesGrantsUsers
    {
        protected EvoDbContext _dbContext;
        protected UsersManager _usersManager;

        public BaseRolesGrantsUsers(EvoDbContext dbContext, UsersManager usersManager)
        {
            _dbContext = dbContext;
            _usersManager = usersManager;
        }

        /// <summary>
        /// Null arguments fall back to the default Grant and Role definition types. Only public
        /// static readable properties whose declared type is exactly Def are read, inherited ones
        /// included.
        /// </summary>
        public void Apply(Type dataRef_Grants = null, Type dataRef_Roles = null)
        {
            if(dataRef_Grants == null) dataRef_Grants = typeof(GrantRef);
            if(dataRef_Roles == null) dataRef_Roles = typeof(RoleRef);

            using (var transaction = _dbContext.Database.BeginTransaction())
            {
                // Grants

                // => ADD NEW GRANTS (Remove old is NOT managed yet :( !!)
                var newGrantsDefsToAdd = dataRef_Grants.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                                .Where(p => p.PropertyType == typeof(GrantRef.Def) && p.CanRead).Select(p => (GrantRef.Def)p.GetValue(null))
                                                .ExceptBy(_dbContext.Grants.Select(g => g.Code), g => g.Code)
                                                .Select(def => new Grant() { Code = def.Code }).ToList();

                // ExceptBy drops codes already stored and keeps only the first definition of a
                // repeated code, so a code defined twice is inserted once.
                _dbContext.Grants.AddRange(newGrantsDefsToAdd);
                // Saved before roles are built, since the role step queries _dbContext.Grants and
                // would not see grants that are only added.
                _dbContext.SaveChanges();

                // Roles

                // => ADD NEW ROLES (Remove old is NOT managed yet :( !!)
                var newRolesDefsToAdd = dataRef_Roles.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                                .Where(p => p.PropertyType == typeof(RoleRef.Def) && p.CanRead).Select(p => (RoleRef.Def)p.GetValue(null))
                                                .ExceptBy(_dbContext.Roles.Select(r => r.Code), r => r.Code)
                                                .Select(def => {
                                                    // A code listed on the role but absent from the
                                                    // Grants table is skipped without error.
                                                    var defGrants = def.Grants.Select(gdef => gdef.Code).ToList();
                                                    return new Role()
                                                    {
                                                        Code = def.Code,
                                                        Label = def.Label,
                                                        Grants = _dbContext.Grants.Where(g => defGrants.Contains(g.Code)).ToList(),
                                                        CanAdminItself = def.CanAdminItself,
                                                        Level = def.Level,
                                                    };
                                                }).ToList();

                _dbContext.Roles.AddRange(newRolesDefsToAdd);
                _dbContext.SaveChanges();

                // => ADD MISSING GRANTS PER INIT ROLE (Remove old is NOT managed yet :( !!)
                foreach (var roleDef in dataRef_Roles.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                            .Where(p => p.PropertyType == typeof(RoleRef.Def) && p.CanRead).Select(p => (RoleRef.Def)p.GetValue(null)).ToList())
                {
                    // First finds every defined role here, because each one was either already
                    // stored or added just above.
                    var role = _dbContext.Roles.Include(r => r.Grants).First(r => r.Code == roleDef.Code);

                    // Only grants inserted during this call reach existing roles: a grant that
                    // existed before and is listed for a role that lacks it is not attached.
                    var grantsCodesToAdd = roleDef.Grants.Select(gdef => gdef.Code).IntersectBy(newGrantsDefsToAdd.Select(g => g.Code), g => g);
                    // AsEnumerable loads every grant into memory before filtering, and the union
                    // keeps every link the role already had.
                    role.Grants = _dbContext.Grants.AsEnumerable().Where(g => grantsCodesToAdd.Contains(g.Code)).Union(role.Grants).Distinct().ToList();
                }

                // Users

                if(!_dbContext.Users.Any(u => u.Roles.Any(r => r.Code == RoleRef.SuperAdmin.Code)))
                {
                    // First throws when no role has the SuperAdmin code, for example when a role
                    // type passed to Apply lacks it.
                    var superAdmin = new User()
                    {
                        Identifier = "superadmin",
                        Email = "admin@company.example",
                        Password = "<PASSWORD_HASH>",
                        FirstName = "Super Admin",
                        LastName = "Default",
                        Roles = new List<Role>() { _dbContext.Roles.First(r => r.Code == RoleRef.SuperAdmin.Code) },
                        PreferedLanguageNotifications = "fr",
                        NormalizedEmail = "admin@company.example".EvoNormalize(),
                        NormalizedIdentifier = "superadmin".EvoNormalize(),
                        CanLogIn = true,
                    };
                    _dbContext.Users.Add(superAdmin);
                }

                // If anything earlier throws, the transaction is disposed without Commit and the
                // earlier saves are rolled back.
                _dbContext.SaveChanges();
                transaction.Commit();
            }
        }
    }
}
