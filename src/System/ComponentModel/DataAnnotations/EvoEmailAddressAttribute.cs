/*
 * Validation attribute for email addresses. A null value counts as valid, and a non-string or
 * blank value is invalid. Any other string must pass both the framework EmailAddressAttribute and
 * a stricter pattern.
 */
using DalriNex.MiveRen.JobCode;
using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.ComponentModel.DataAnnotations;
/// <summary>
/// Validateur d'email
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class EvoEmailAddressAttribute : DataTypeAttribute
{
    public EvoEmailAddressAttribute() : base(DataType.EmailAddress)
    {
    }

    public override bool IsValid(object? value)
    {
        if (value == null)
        {
            return true;
        }

        string stringValue = value as string;

        if (stringValue == null)
            return false;

        // Nothing is trimmed, so surrounding spaces fail the pattern.
        if (string.IsNullOrWhiteSpace(stringValue))
            return false;

        // utilise l'attribut historique
        var emailTest = new EmailAddressAttribute().IsValid(value);

        // on rajoute un controle avancé
        var regexValidEmail = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

        // The pattern forbids consecutive dots in the local part and limits the last domain label
        // to 2 to 24 letters, digits or inner hyphens. A match taking over 250 ms throws
        // RegexMatchTimeoutException, which is not caught here.
        return emailTest && Regex.IsMatch(stringValue, regexValidEmail, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
    }

    public override string FormatErrorMessage(string name)
    {
        return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name);
    }
}
