/*
 * A stored grant; roles and tokens pick their grants by its Code.
 */
namespace DalriNex.MiveRen.Context.Users;

public class Grant
{
    public long Id { get; set; }
    public string Code { get; set; }
}
