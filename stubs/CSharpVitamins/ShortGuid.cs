// Stand-in for the CSharpVitamins.ShortGuid package, which NuGet does not serve here: only the
// members that write_id_sincro uses. A ShortGuid is the 22-character URL-safe base64 text of the
// Guid's 16 bytes.
namespace CSharpVitamins;

public struct ShortGuid
{
    private readonly string value;

    private ShortGuid(Guid guid)
    {
        value = Convert.ToBase64String(guid.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
    }

    public override string ToString() => value;

    public static explicit operator ShortGuid(Guid guid) => new ShortGuid(guid);

    public static explicit operator ShortGuid(string value) =>
        new ShortGuid(new Guid(Convert.FromBase64String(value.Replace("_", "/").Replace("-", "+") + "==")));

    public static implicit operator string(ShortGuid shortGuid) => shortGuid.value;
}
