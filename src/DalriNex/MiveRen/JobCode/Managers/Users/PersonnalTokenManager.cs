/*
 * Manages personal access tokens: revoking them, listing one user's tokens with filters and
 * creator names, and resolving a raw token string to its grants, or to its token, user and grants.
 * Each stored token keeps its hash and salt together in TokenHash, so lookup loads every
 * non-deleted, non-revoked token and compares the raw string against each in turn. Changes are
 * saved through the shared context before the static events are raised.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.Context.Users.PersonalTokens;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using DalriNex.MiveRen.JobCode.Models.Users.PersonalTokens;
using DalriNex.Security;

namespace DalriNex.MiveRen.JobCode.Managers.Users
{
    public partial class PersonnalTokenManager
    {
        protected EvoDbContext _dbContext;
        protected ILogger<PersonnalTokenManager> _logger;
		protected ModelValidator _modelValidator;
		protected IHash _hash;

		/// <summary>
		/// Both events are static, so a subscriber receives events raised by any manager instance;
		/// Revoke and RevokeOwn raise the modified event with Op REVOKE.
		/// </summary>
		public static event EventHandler<PersonnalTokenEventArg>? PersonnalTokenCreatedHandler;
        public static event EventHandler<PersonnalTokenEventArg>? PersonnalTokenModifiedHandler;

		/// <summary>
		/// Invokes the PersonnalTokenCreated event.
		/// </summary>
		public static void InvokePersonnalTokenCreated(object sender, PersonnalTokenEventArg args)
		{
			PersonnalTokenCreatedHandler?.Invoke(sender, args);
		}

		/// <summary>
		/// Invokes the PersonnalTokenModified event.
		/// </summary>
		public static void InvokePersonnalTokenModified(object sender, PersonnalTokenEventArg args)
		{
			PersonnalTokenModifiedHandler?.Invoke(sender, args);
		}

		public PersonnalTokenManager(EvoDbContext dbContext, ILogger<PersonnalTokenManager> logger, ModelValidator modelValidator, IHash hash)
		{
            _dbContext = dbContext;
            _logger = logger;
			_modelValidator = modelValidator;
			_hash = hash;
		}

        public void Revoke(long tokenId, long currentUserId)
        {
            // Any token that is not soft-deleted can be revoked here, whoever owns it; a missing
            // or deleted token throws RESSOURCE_NOT_FOUND.
            var token = _dbContext.Set<Token>().FirstOrDefault(t => t.Id == tokenId && !t.Deleted) ?? throw new JobException($"Token ID {tokenId} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
            
            token.IsRevoked = true;
            // Saving before raising the event means subscribers see a revocation that is already
            // persisted and attributed to currentUserId.
            _dbContext.SaveChanges(currentUserId);
            InvokePersonnalTokenModified(this, new PersonnalTokenEventArg { Instance = token, TrackedInstance = true, Id = token.Id, Op = PersonnalTokenEventArg.Operation.REVOKE });
        }

        public void RevokeOwn(long tokenId, long currentUserId)
        {
            // The UserId == currentUserId condition limits revocation to the caller's own tokens;
            // a token owned by someone else throws the same not-found error as a missing one.
            var token = _dbContext.Set<Token>().FirstOrDefault(t => t.Id == tokenId && t.UserId == currentUserId && !t.Deleted) ?? throw new JobException($"Token ID {tokenId} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
            
            token.IsRevoked = true;
            _dbContext.SaveChanges(currentUserId);
            InvokePersonnalTokenModified(this, new PersonnalTokenEventArg { Instance = token, TrackedInstance = true, Id = token.Id, Op = PersonnalTokenEventArg.Operation.REVOKE });
        }

        public List<string>? GetGrants(string rawToken)
        {
            foreach (var token in _dbContext.Set<Token>()
                .Include(t => t.Grants)
                .Include(t => t.User.Roles)
                .ThenInclude(r => r.Grants)
                .Where(t => !t.Deleted && !t.IsRevoked).AsEnumerable())
            {

                // TokenHash holds the hash before "||" and the salt after it, and both parts are
                // passed to the comparer.
                var hashSaltArray = token.TokenHash.Split("||");
                if (_hash.CompareTextAndHash(rawToken, hashSaltArray[0], hashSaltArray[1], true))
                {
                    // The first hash match ends the search: if IsValid rejects that token, the
                    // method returns null and does not try the remaining tokens.
                    if (!token.IsValid())
                        return null;

                    token.LastUsedAt = DateTime.UtcNow;
                    _dbContext.SaveChanges();
                    // A token with no own grant list falls back to every grant the user's roles
                    // carry; as in ValidateAndGetTokenWithUser, only the grants the user still
                    // holds are returned.
                    var userGrants = token.User.GetGrants().Select(g => g.Code).ToHashSet();
                    return (token.Grants?.Select(g => g.Code) ?? userGrants).Where(userGrants.Contains).ToList();
                }
            }

            return null;
        }

        public List<ListItem> ListByUserId(long userId, bool? isRevoked = null, string? name = null, bool? isExpired = null)
        {
            // Only the user's non-deleted tokens are listed; each optional filter below is added
            // only when its argument is given.
            var query = _dbContext.Set<Token>().Where(t => t.UserId == userId && !t.Deleted);
            if (isRevoked != null)
            {
                query = query.Where(t => t.IsRevoked == isRevoked.Value);
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Name matching is a case-insensitive substring test, so "api" matches a token
                // named "My API Key".
                query = query.Where(t => t.Name.ToLower().Contains(name.ToLower()));
            }
            if (isExpired != null)
            {
                var now = DateTime.UtcNow;
                if (isExpired.Value)
                {
                    // A token with no ExpiresAt never counts as expired, so it appears only when
                    // isExpired is false or null.
                    query = query.Where(t => t.ExpiresAt != null && t.ExpiresAt < now);
                }
                else
                {
                    query = query.Where(t => t.ExpiresAt == null || t.ExpiresAt >= now);
                }
            }

            var tokens = query.ToList();
            // Creator names come from one query over the distinct CreatedBy IDs; for example,
            // tokens created by 5, 5 and 7 look up users 5 and 7 once.
            var creatorIds = tokens.Where(t => t.CreatedBy != null).Select(t => t.CreatedBy!.Value).Distinct().ToList();
            var creators = _dbContext.Users.Where(u => creatorIds.Contains(u.Id)).ToDictionary(u => u.Id, u => u.FirstName + " " + u.LastName);
            // A token with no creator, or whose creator ID has no matching user row, gets a null
            // name.
            return tokens.Select(t => new ListItem(t, t.CreatedBy != null && creators.ContainsKey(t.CreatedBy.Value) ? creators[t.CreatedBy.Value] : null)).ToList();
        }

        public async Task<(Token token, DalriNex.MiveRen.Context.Users.User user, string[] grants)?> ValidateAndGetTokenWithUser(string rawToken)
        {
            // The tokens are loaded into memory because the salted hash comparison runs in C#
            // through _hash, not in the query.
            var tokens = await _dbContext.Set<Token>()
                .Include(t => t.Grants)
                .Include(t => t.User)
                .ThenInclude(u => u.Roles)
                .ThenInclude(r => r.Grants)
                .Where(t => !t.Deleted && !t.IsRevoked).ToListAsync();

            foreach (var token in tokens)
            {
                var hashSaltArray = token.TokenHash.Split("||");
                
                if (_hash.CompareTextAndHash(rawToken, hashSaltArray[0], hashSaltArray[1], true))
                {
                    if (!token.IsValid())
                    {
                        return null;
                    }

                    var user = token.User;

                    var userGrants = user.GetGrants().Select(g => g.Code).ToHashSet();
                    // A token with no grant list of its own takes every grant the user holds, so
                    // it can never have invalid grants.
                    var tokenGrants = token.Grants?.Select(g => g.Code).ToArray() ?? userGrants.ToArray();

                    // Example: token grants A and B, with the user holding only A, give
                    // validGrants [A] and invalidGrants [B]; B is logged and UpdateGrants receives
                    // [A].
                    var validGrants = tokenGrants.Where(g => userGrants.Contains(g)).ToArray();
                    var invalidGrants = tokenGrants.Except(validGrants).ToArray();

                    if (invalidGrants.Any())
                    {
                        _logger.LogWarning("Token {TokenId} has grants that user {UserId} no longer has: {InvalidGrants}. Updating token.", token.Id, user.Id, string.Join(", ", invalidGrants));
                        UpdateGrants(token.Id, validGrants);
                    }

                    token.LastUsedAt = DateTime.UtcNow;
                    await _dbContext.SaveChangesAsync();

                    return (token, user, validGrants);
                }
            }

            return null;
        }



        /// <summary>
        /// Carries the affected token, its ID and the operation to event subscribers; Data is an
        /// optional extra payload.
        /// </summary>
        public class PersonnalTokenEventArg : EventArgs
        {
            public Token Instance { get; set; }
            public bool TrackedInstance { get; set; }
            public long Id { get; set; }
            public enum Operation { CREATION, REVOKE, CHANGE_GRANTS }
            public Operation Op { get; set; }
            public object? Data { get; set; }
        }
    }
}
