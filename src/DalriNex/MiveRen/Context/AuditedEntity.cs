namespace DalriNex.MiveRen.Context;

/// <summary>
/// Base of the entities that record who created, modified and (softly) deleted them, and when.
/// </summary>
public abstract class AuditedEntity
{
    public long? CreatedBy { get; set; }
    public DateTime? CreatedAt { get; set; }
    public long? ModifiedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public bool Deleted { get; set; }
    public long? DeletedBy { get; set; }
    public DateTime? DeletedAt { get; set; }

    public void MarkCreated(long userId)
    {
        CreatedBy = userId;
        CreatedAt = DateTime.UtcNow;
    }

    public void MarkModified(long userId)
    {
        ModifiedBy = userId;
        ModifiedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: the row stays and is flagged.
    /// </summary>
    public void MarkDeleted(long userId)
    {
        Deleted = true;
        DeletedBy = userId;
        DeletedAt = DateTime.UtcNow;
    }
}
