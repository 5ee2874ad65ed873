/*
 * Reduces free-form input to an 11-digit number starting with 7, or null, and prefixes it with +
 * for E.164.
 */
using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.App.Services;

public static class AuthPhone
{
    /// <summary>Приводит номер к 11 цифрам, начинающимся с 7; иначе null.</summary>
    public static string? NormalizeRuPhone(string? input)
    {
        var digits = Regex.Replace(input ?? "", @"\D", "");
        // Ten digits get 7 prepended and eleven starting with 8 swap it for 7, so "8 912
        // 345-67-89" becomes 79123456789.
        if (digits.Length == 10) digits = "7" + digits;
        else if (digits.Length == 11 && digits.StartsWith('8')) digits = "7" + digits[1..];
        return digits.Length == 11 && digits.StartsWith('7') ? digits : null;
    }

    public static string ToE164(string normalized7Digits) => "+" + normalized7Digits;
}
