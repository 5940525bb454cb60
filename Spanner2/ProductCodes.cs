using System;
using System.Linq;

namespace Spanner2;

public static class ProductCodes
{
    /// <summary>
    /// Pads a numeric code with leading zeros to fourteen digits.
    /// Non-numeric codes are returned trimmed and in upper case.
    /// </summary>
    /// <param name="original">The code as scanned.</param>
    /// <returns>The padded code, or an empty string for blanks.</returns>
    public static string Pad14(string original)
    {
        if (string.IsNullOrWhiteSpace(original))
        {
            return string.Empty;
        }
        string o = original.Trim();
        // A numeric code longer than 13 digits is returned unchanged, so codes over 14 digits are
        // never shortened. For example, "123" becomes "00000000000123".
        if (!o.All(char.IsDigit))
        {
            return o.ToUpperInvariant();
        }
        // Slicing the 14-zero string at the code's length leaves exactly the zeros needed to reach
        // 14 characters.
        return o.Length > 13 ? o : "00000000000000"[o.Length..] + o;
    }

    /// <summary>
    /// A duplicate-group identity for a code: null for blanks; otherwise the
    /// code as given, or its padded form when grouping by padded codes.
    /// </summary>
    /// <param name="value">The code.</param>
    /// <param name="pad14">True to group by the padded form.</param>
    /// <returns>The group key, or null for blanks.</returns>
    public static string GroupKey(string value, bool pad14) => string.IsNullOrWhiteSpace(value) ? null : pad14 ? Pad14(value) : value;

    /// <summary>
    /// The display form of a code: when grouping by padded codes, a numeric
    /// code is padded to fourteen digits and a single leading zero is removed.
    /// </summary>
    /// <param name="value">The code as scanned.</param>
    /// <param name="pad14">True when grouping uses the padded form.</param>
    /// <returns>The code in its display form.</returns>
    public static string IDFromKey(string value, bool pad14)
    {
        string s = (value ?? string.Empty).Trim();
        if (!pad14 || s.Length == 0 || !s.All(char.IsDigit))
        {
            return s;
        }
        string p = Pad14(s);
        // A padded 14-digit code that starts with zero loses one zero and becomes 13 digits. For
        // example, "123" becomes "0000000000123". Codes longer than 14 digits stay as they are.
        return p.Length == 14 && p[0] == '0' ? p[1..] : p;
    }
}
