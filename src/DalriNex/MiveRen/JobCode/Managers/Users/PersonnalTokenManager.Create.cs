using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context.Users.PersonalTokens;
using DalriNex.MiveRen.JobCode.Dependancies;
using DalriNex.MiveRen.JobCode.Models.Users.PersonalTokens;

namespace DalriNex.MiveRen.JobCode.Managers.Users
{
    public partial class PersonnalTokenManager
    {
        /// <summary>
        /// Creates a token for data.UserId. Only the hash is stored, as "hash||salt", with the
        /// token's first and last four characters; the raw token is returned here and never again.
        /// A token created with no grants gets the user's grants at creation.
        /// </summary>
        public (string rawToken, Token token) Create(Create data, long currentUserId)
        {
            var errors = _modelValidator.Validate(data);
            if (errors.Any())
                throw new JobException(errors, JobException.TypeError.MODEL_ERROR);

            var user = _dbContext.Users
                .Include(u => u.Roles)
                .ThenInclude(r => r.Grants)
                .FirstOrDefault(u => u.Id == data.UserId && !u.Deleted)
                ?? throw new JobException($"User {data.UserId} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);

            var rawToken = StringEx.GenerateRandom();
            (string hash, string salt) = _hash.Hash(rawToken, true);

            var token = new Token
            {
                UserId = user.Id,
                Name = data.Name,
                ExpiresAt = data.ExpiresAt,
                TokenHash = hash + "||" + salt,
                TokenFirstChars = rawToken[..4],
                TokenLastChars = rawToken[^4..],
                Grants = data.Grants == null || data.Grants.Length == 0
                    ? user.GetGrants()
                    : _dbContext.Grants.Where(g => data.Grants.Contains(g.Code)).ToList()
            };

            _dbContext.Set<Token>().Add(token);
            _dbContext.SaveChanges(currentUserId);
            InvokePersonnalTokenCreated(this, new PersonnalTokenEventArg { Instance = token, TrackedInstance = true, Id = token.Id, Op = PersonnalTokenEventArg.Operation.CREATION });

            return (rawToken, token);
        }

        /// <summary>
        /// Replaces the token's grants with the grants of those codes; Data carries the old ones.
        /// </summary>
        public void UpdateGrants(long tokenId, string[] grants)
        {
            var token = _dbContext.Set<Token>().Include(t => t.Grants).FirstOrDefault(t => t.Id == tokenId && !t.Deleted) ?? throw new JobException($"Token ID {tokenId} not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
            var oldGrants = token.Grants.ToArray();

            token.Grants = _dbContext.Grants.Where(g => grants.Contains(g.Code)).ToList();
            _dbContext.SaveChanges();
            InvokePersonnalTokenModified(this, new PersonnalTokenEventArg { Instance = token, TrackedInstance = true, Id = token.Id, Op = PersonnalTokenEventArg.Operation.CHANGE_GRANTS, Data = oldGrants });
        }
    }
}
