using System.Text.RegularExpressions;

namespace Fenrilin.Api.Contracts.Formatters;

public static class PhoneNumberFormatter
{
    /// <summary>
    /// "5551234567" becomes "555-123-4567"; anything that is not ten digits is returned as given.
    /// </summary>
    public static string FormatAsPhoneNumber(string number)
    {
        var digits = Regex.Replace(number ?? "", @"[^\d]", "");
        return digits.Length == 10 ? $"{digits[..3]}-{digits[3..6]}-{digits[6..]}" : number ?? "";
    }
}
