/*
 * The EF Core context: one DbSet per stored entity, the many-to-many links between users, roles,
 * tokens and grants, and a SaveChanges overload that stamps audit fields before saving. Only
 * SaveChanges(currentUserId) fills CreatedBy and ModifiedBy; the plain SaveChanges saves without
 * touching them.
 */
using DalriNex.MiveRen.Context.Communication.Email;
using DalriNex.MiveRen.Context.Technical;
using DalriNex.MiveRen.Context.Users;
using DalriNex.MiveRen.Context.Users.PersonalTokens;
using DalriNex.MiveRen.Context.Webhooks;
using Microsoft.EntityFrameworkCore;

namespace DalriNex.MiveRen.Context;

public class EvoDbContext : DbContext
{
    public DbSet<User> Users { get; set; }
    public DbSet<Role> Roles { get; set; }
    public DbSet<Grant> Grants { get; set; }
    public DbSet<UserToken> UserTokens { get; set; }
    public DbSet<Token> PersonalTokens { get; set; }
    public DbSet<GlobalParameter> GlobalParameters { get; set; }
    public DbSet<EmailSettings> EmailSettings { get; set; }
    public DbSet<Email> Emails { get; set; }
    public DbSet<Instance> Webhooks { get; set; }

    public EvoDbContext(DbContextOptions<EvoDbContext> options) : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<User>().HasMany(u => u.Roles).WithMany(r => r.Users);
        // WithMany() with no argument means Grant has no list back to roles or tokens; EF still
        // creates the join table.
        modelBuilder.Entity<Role>().HasMany(r => r.Grants).WithMany();
        modelBuilder.Entity<Token>().HasMany(t => t.Grants).WithMany();
    }

    /// <summary>
    /// Stamps the added audited entities as created, and the modified ones as modified, by the
    /// given user, then saves.
    /// </summary>
    public int SaveChanges(long currentUserId)
    {
        // Only entities deriving from AuditedEntity are visited. A soft delete through MarkDeleted
        // is saved as Modified, so it also gets ModifiedBy and ModifiedAt.
        foreach (var entry in ChangeTracker.Entries<AuditedEntity>())
        {
            if (entry.State == EntityState.Added)
                entry.Entity.MarkCreated(currentUserId);
            else if (entry.State == EntityState.Modified)
                entry.Entity.MarkModified(currentUserId);
        }

        return SaveChanges();
    }
}
