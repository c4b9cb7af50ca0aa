/*
 * Validation attribute for identifiers. Null and non-string values always fail. When
 * allowSpecialChar is false, the string may contain only ASCII letters, digits, hyphens and
 * underscores.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.ComponentModel.DataAnnotations;
/// <summary>
/// Validateur d'identifiant
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class EvoIdentifierAttribute : DataTypeAttribute
{
    /// <summary>
    /// <para>Autorise les caractères spécial dans l'identifiant.</para> 
    /// Par défaut ce paramètre est à vrai.
    /// </summary>
    public bool allowSpecialChar = true;

    public EvoIdentifierAttribute(bool allowSpecialChar = true) : base(DataType.Text)
    {
        this.allowSpecialChar = allowSpecialChar;
    }

    public override bool IsValid(object? value)
    {
        var stringValue = value as string;

        if (stringValue == null)
            return false;

        // caractères autorisées "-" et "_"
        var regexNotValidChar = new Regex("[^a-zA-Z0-9-_]{1,}");

        // With allowSpecialChar true, every string passes without the regex. With false, "ab-c_9"
        // and the empty string pass, while "ab c" fails on its space.
        return allowSpecialChar || !regexNotValidChar.IsMatch(stringValue);
    }

    public override string FormatErrorMessage(string name)
    {
        return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name);
    }
}
