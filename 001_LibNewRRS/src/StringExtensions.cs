using System.Text;

namespace NewRRS.Core.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// The hex text of the string's latin1 bytes, as app_queue keeps its patient_id; SQL reads it
    /// back with convert_from(decode(x, 'hex'), 'latin1').
    /// </summary>
    public static string StringToHex(this string value)
    {
        return Convert.ToHexString(Encoding.Latin1.GetBytes(value));
    }
}
