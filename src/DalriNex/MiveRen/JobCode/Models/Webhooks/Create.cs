/*
 * Input for registering a webhook. The type and a well-formed callback URL are required, and the
 * name is optional.
 */
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Webhooks
{
    public class Create
    {
        public string? Name { get; set; } = null;

        [Required]
        public string Type { get; set; } = null!;

        [Required]
        [Url]
        public string CallbackUrl { get; set; } = null!;
    }
}
