/*
 * Reads grants from the database context in two ways. One is a lookup by exact code that throws
 * when nothing matches. The other is a paged list, filtered by a case-insensitive substring of the
 * code and optionally sorted by code.
 */
using Microsoft.EntityFrameworkCore;
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.Context.Users.PersonalTokens;
using DalriNex.MiveRen.JobCode.Dependancies.ModelValidator;
using DalriNex.MiveRen.JobCode.Models.MetaData;
using static DalriNex.MiveRen.JobCode.Dependancies.QueryableEx;
using DalriNex.Security;

namespace DalriNex.MiveRen.JobCode.Managers.User
{
	public class GrantsManager
	{
		protected EvoDbContext _dbContext;
		public GrantsManager(EvoDbContext dbContext, IHash hash, ModelValidator modelValidator)
		{
			_dbContext = dbContext;
		}

		public virtual Grant FetchGrant(string code, long currentUserId)
		{
			// FirstOrDefault yields null when no code matches, so the coalescing throw turns a
			// miss into a RESSOURCE_NOT_FOUND JobException instead of a null result.
			return _dbContext.Grants.Where(r => r.Code == code).FirstOrDefault() ?? throw new JobException("Grant " + code + " not found", JobException.TypeError.RESSOURCE_NOT_FOUND);
		}

		public virtual List<Grant> FetchAllGrants(long currentUserId, ref Pagination pagination, string? orderby = null, string order = null, SearchQuery? search = null)
		{
			return _dbContext.Grants
               .Where(r => true)
               .Search(search, // liste des colonnes à rechercher
                    a => EF.Functions.Like(a.Code.ToLower(),
                        string.Format("%{0}%", search.Content.ToLower())))
               .OrderByIf(orderby != null && orderby.ToLower().Equals("code"), a => a.Code, order ?? "asc")

            .Paged(ref pagination).ToList();
		}

	}
}
