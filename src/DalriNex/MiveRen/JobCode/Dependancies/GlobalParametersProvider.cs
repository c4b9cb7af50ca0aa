/*
 * Reads a global parameter by code and converts its stored text to the requested type, returning
 * the default when no row exists.
 */
using DalriNex.MiveRen.Context;
using DalriNex.MiveRen.Context.DataDefs;
using System;
using System.Linq;

namespace DalriNex.MiveRen.JobCode.Dependancies
{
    public class GlobalParametersProvider
    {
        private EvoDbContext _dbContext;

        public GlobalParametersProvider(EvoDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public T GetGlobalParameterValue<T>(GlobalParameterCode.Def def, T defaultValue)
        {
            var globalParameter = _dbContext.GlobalParameters.FirstOrDefault(p => p.Code.Equals(def.Code));
            
            if(typeof(T) == typeof(bool))
            {
                if (globalParameter == null)
                    return defaultValue;

                var value = globalParameter?.Value.Trim().ToLower();
                // After trimming and lower-casing, only "1" or "true" give true, so " TRUE " is
                // true and "yes" is false.
                if (value == "1" || value == "true")
                    return (T)Convert.ChangeType(true, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                else
                    return (T)Convert.ChangeType(false, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }

            if (globalParameter == null)
                return defaultValue;

            // Uses the invariant culture, so "3.5" becomes 3.5 as a double. Text that cannot be
            // converted throws.
            return (T)Convert.ChangeType(globalParameter.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
