/*
 * Input for creating a global parameter: code, value and type are required, group is optional, and
 * the minimum level starts at zero.
 */
using DalriNex.MiveRen.Context.Technical;
using System.ComponentModel.DataAnnotations;

namespace DalriNex.MiveRen.JobCode.Models.Technical.GlobalParameter
{
    public class Create
    {
        [Required]
        public string Code { get; set; } = null!;
        [Required]
        public string Value { get; set; } = null!;
        /// <summary>
        /// The type is nullable so that a request without a type fails the Required check instead
        /// of silently getting the enum's default.
        /// </summary>
        [Required]
        public Context.Technical.GlobalParameter.ValueType? Type { get; set; } = null!;

        public string? Group { get; set; }

        public uint MinLevel { get; set; } = 0;
    }
}
