/*
 * Validates objects, e-mail addresses, identifiers and passwords. Object checks run
 * data-annotation attributes recursively, the address and identifier checks delegate to the
 * project's own attributes, and passwords are tested by length and by per-class character counts.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;
using DataAnnotationsValidator;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace DalriNex.MiveRen.JobCode.Dependancies.ModelValidator
{
    public class ModelValidator : IModelValidator
    {
        public IEnumerable<string> Validate(object model)
        {
            var validator = new DataAnnotationsValidator.DataAnnotationsValidator();
            var validationResults = new List<ValidationResult>();

            if (!validator.TryValidateObjectRecursive(model, validationResults))
            {
                // Each failure becomes its member names joined by commas, a colon and the message,
                // e.g. "Email: The Email field is required.". An empty sequence means the model is
                // valid.
                return validationResults.Select(r => string.Join(",", r.MemberNames) + ": " + (r.ErrorMessage ?? "Unknown error"));
            }

            return [];
        }

        public bool ValidateEmail(string email = null)
        {
            return new EvoEmailAddressAttribute().IsValid(email);
        }

        public bool ValidateIdentifier(string identifier = null)
        {
            return new EvoIdentifierAttribute(true).IsValid(identifier);
        }

        public bool ValidatePassword(string password, int minSize = 8, int minUppperCase = 1, int minLowerCase = 1, int minNumber = 1, int minSpecial = 1)
        {
            // A negative minimum length becomes 1 and negative class minimums become 0. A {0,}
            // pattern matches any string, so that class check always passes.
            int minS = minSize < 0 ? 1 : minSize;
            if (string.IsNullOrWhiteSpace(password) || password.Length < minS) return false;

            int minUC = minUppperCase < 0 ? 0 : minUppperCase;
            int minLC = minLowerCase < 0 ? 0 : minLowerCase;
            int minN = minNumber < 0 ? 0 : minNumber;
            int minSc = minSpecial < 0 ? 0 : minSpecial;

            // Each pattern counts the characters of its class anywhere in the password: with a
            // minimum of 2, "aXbY" and "XY" both pass the upper-case check.
            Regex regexUpperCase = new Regex("(?:[^A-Z]*[A-Z]){" + minUC.ToString() + ",}");
            Regex regexLowerCase = new Regex("(?:[^a-z]*[a-z]){" + minLC.ToString() + ",}");
            Regex regexNumber = new Regex(@"(?:\D*\d)" + "{" + minN.ToString() + ",}");
            // Special means a character that is neither a word character nor whitespace, so "_" is
            // not special. With the defaults, "Abcdef1!" passes and "Abcdef12" fails here.
            Regex regexSpecial = new Regex("(?:[\\w\\s]*[^\\w\\d\\s])" + "{" + minSc.ToString() + ",}");

            if (!regexUpperCase.IsMatch(password) || !regexLowerCase.IsMatch(password) || !regexNumber.IsMatch(password) || !regexSpecial.IsMatch(password))
                return false;

            return true;
        }
    }
}
