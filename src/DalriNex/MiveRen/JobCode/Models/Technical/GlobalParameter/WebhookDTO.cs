/*
 * Copies a global parameter event into one object, with a Detail copy of the instance when there
 * is one, plus the code and the operation.
 */
using DalriNex.MiveRen.JobCode.Managers.Technical;
using DalriNex.MiveRen.JobCode.Managers.User;

namespace DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter;

public class WebhookDTO
{
    public Detail? Instance { get; set; }
    public string? Code { get; set; }
    public GlobalParameterManager.GlobalParameterEventArg.Operation Op { get; set; }

    public WebhookDTO(GlobalParameterManager.GlobalParameterEventArg args)
    {
        // A null instance stays null rather than building a Detail.
        Instance = args.Instance == null ? null : new Detail(args.Instance);
        Code = args.Code;
        Op = args.Op;
    }
}
