namespace TorbeRex.DalvoNex;

/// <summary>The Chilean RUT (tax id), with or without its dots and check digit.</summary>
public static class Rut
{
    /// <summary>The same RUT as <c>76570751</c>, whatever wrote it down; null when it is not one.</summary>
    public static string? Digits(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim().Replace(".", "").Replace(" ", "");
        var dash = t.IndexOf('-');
        var body = dash >= 0 ? t[..dash] : t;
        // The length limit applies before leading zeros are dropped, so a zero-padded body still
        // counts its zeros.
        if (body.Length is < 6 or > 9 || !body.All(char.IsAsciiDigit))
            return null;
        // A check digit that is wrong is not a RUT; one written without it is taken as it stands.
        if (dash >= 0 && !string.Equals(t[(dash + 1)..], CheckDigit(body), StringComparison.OrdinalIgnoreCase))
            return null;
        // Leading zeros are dropped so differently padded forms of the same RUT compare equal.
        return body.TrimStart('0');
    }

    /// <summary>The check digit of a RUT's digits (modulus 11).</summary>
    public static string CheckDigit(string digits)
    {
        // Weights 2 to 7 cycle from the rightmost digit. For 76570751 the sum is 155; 155 % 11 = 1
        // and 11 − 1 = 10, which gives "K".
        int sum = 0, factor = 2;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            sum += (digits[i] - '0') * factor;
            factor = factor == 7 ? 2 : factor + 1;
        }
        var remainder = 11 - sum % 11;
        // A result of 11 gives "0" and 10 gives "K"; any other result is its own digit.
        return remainder == 10 ? "K" : remainder == 11 ? "0" : remainder.ToString();
    }

    /// <summary>12.345.678-9: the notation Chilean documents use.</summary>
    public static string FormatRut(this string digits, string? dv = null)
    {
        var d = digits.TrimStart('0');
        var parts = new List<string>();
        // Groups of three are taken from the right. For example, 12345678 becomes 12.345.678.
        for (var i = d.Length; i > 0; i -= 3)
            parts.Insert(0, d[Math.Max(0, i - 3)..i]);
        // Without a given dv, the check digit is computed from the digits.
        return string.Join(".", parts) + "-" + (string.IsNullOrEmpty(dv) ? CheckDigit(d) : dv.ToUpperInvariant());
    }
}
