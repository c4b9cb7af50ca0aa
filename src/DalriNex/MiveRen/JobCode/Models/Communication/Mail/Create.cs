/*
 * Input model for a mail, requiring a subject of at most 255 characters and allowing an HTML body.
 */
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Communication.Mail;

public class Create
{

    [Required]
    [StringLength(255)]
    public virtual string Subject { get; set; }

    [DataType(DataType.Html)]
    public virtual string? Body { get; set; }
}
