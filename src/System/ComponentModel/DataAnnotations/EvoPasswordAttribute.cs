using System;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.ComponentModel.DataAnnotations;
/// <summary>
/// <para>Validateur des mots de passes.</para>
/// Par défaut correspond au RGPD : 8 caractères minimum : minUppperCase 1 Maj, minLowerCase 1 min, minNumber 1 chiffres et minSpecial 1 caractère spéciaux. 
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Parameter, AllowMultiple = false)]
public sealed class EvoPasswordAttribute : DataTypeAttribute
{
    /// <summary>
    /// <para>=> le mot de passe peut être NULL.</para>
    /// Par défaut false.
    /// </summary>
    public bool canBeNull = false;
    /// <summary>
    /// <para>=> le mot de passe doit faire au minimum cetter nombre de caractères.</para>
    /// Par défaut 8.
    /// </summary>
    public int minSize = 8;
    /// <summary>
    /// <para>=> le mot de passe doit contenir au minimum cetter nombre de "Majuscule".</para>
    /// Par défaut 1.
    /// </summary>
    public int minUppperCase = 1;
    /// <summary>
    /// <para>=> le mot de passe doit contenir au minimum cetter nombre de "minuscule".</para>
    /// Par défaut 1.
    /// </summary>
    public int minLowerCase = 1;
    /// <summary>
    /// <para>=> le mot de passe doit contenir au minimum cetter nombre de chiffres.</para>
    /// Par défaut 1.
    /// </summary>
    public int minNumber = 1;
    /// <summary>
    /// <para>=> le mot de passe doit contenir au minimum cetter nombre de caractères "spéciaux".</para>
    /// Par défaut 1.
    /// </summary>
    public int minSpecial = 1;

    public EvoPasswordAttribute(int minSize = 8, int minUppperCase = 1, int minLowerCase = 1, int minNumber = 1, int minSpecial = 1, bool canBeNull = false) : base(DataType.Password)
    {
        this.minSize = minSize;
        this.minUppperCase = minUppperCase;
        this.minLowerCase = minLowerCase;
        this.minNumber = minNumber;
        this.minSpecial = minSpecial;

        this.canBeNull = canBeNull;
    }

    /// <summary>
    /// Checks length, then per-class minimums. Each regex counts the characters of its class
    /// anywhere, so with minUppperCase = 2, "AbcD1!xy" and "ABcd1!xy" both pass.
    /// </summary>
    public override bool IsValid(object? value)
    {
        // option de taille mini minimum
        int optMinSize = minSize < 0 ? 1 : minSize;

        // permet les mdp null
        if (canBeNull && value == null)
        {
            return true;
        }

        string stringValue = value as string;

        // null non autoriser et mdp null ou pas du bon type
        if (stringValue == null || (!canBeNull && String.IsNullOrWhiteSpace(stringValue)) || (!String.IsNullOrWhiteSpace(stringValue) && stringValue.Length < optMinSize))
        {
            return false;
        }

        // autorise les valeurs vides ou null
        if (canBeNull && string.IsNullOrWhiteSpace(stringValue))
        {
            return true;
        }

        // options de nombres de lettres
        int optMinUppperCase = minUppperCase < 0 ? 0 : minUppperCase;
        int optMinLowerCase = minLowerCase < 0 ? 0 : minLowerCase;
        int optMinNumber = minNumber < 0 ? 0 : minNumber;
        int optMinSpecial = minSpecial < 0 ? 0 : minSpecial;

        // regexs de controle du mot de passe
        var regexUppercase = new Regex("(?:[^A-Z]*[A-Z]){" + optMinUppperCase.ToString() + ",}");
        var regexLowercase = new Regex("(?:[^a-z]*[a-z]){" + optMinLowerCase.ToString() + ",}");
        var regexNumber = new Regex(@"(?:\D*\d){" + optMinNumber.ToString() + ",}");
        // Any character that is not a word character or whitespace counts as special, so "_" does
        // not count, while non-ASCII punctuation and symbols do.
        var regexSpecial = new Regex(@"(?:[\w\s]*[^\w\d\s]){" + optMinSpecial.ToString() + ",}");

        bool success = regexUppercase.IsMatch(stringValue)
            && regexLowercase.IsMatch(stringValue)
            && regexNumber.IsMatch(stringValue)
            && regexSpecial.IsMatch(stringValue);

        if (!success)
        {
            return false;
        }

        return true;
    }

    public override string FormatErrorMessage(string name)
    {
        return string.Format(CultureInfo.CurrentCulture, ErrorMessageString, name);
    }
}
