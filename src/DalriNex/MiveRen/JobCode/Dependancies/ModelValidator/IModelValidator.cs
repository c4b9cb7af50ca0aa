/*
 * Checks models and single fields. Validate returns error messages, and
 * PersonnalTokenManager.Create throws as soon as any are returned.
 */
using System.Collections.Generic;

namespace DalriNex.MiveRen.JobCode.Dependancies.ModelValidator
{
    public interface IModelValidator
    {
        IEnumerable<string> Validate(object model);

        bool ValidateEmail(string email = null);

        bool ValidateIdentifier(string identifier = null);

        bool ValidatePassword(string password, int minSize = 8, int minUppperCase = 1, int minLowerCase = 1, int minNumber = 1, int minSpecial = 1);
    }
}
