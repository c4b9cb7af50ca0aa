/*
 * An attachment row of an e-mail, holding a file reference and its size.
 */
namespace DalriNex.MiveRen.Context.Communication.Email;

public class EmailAttachment
{
    public long Id { get; set; }
    public string File { get; set; }
    public int Size { get; set; }
}
