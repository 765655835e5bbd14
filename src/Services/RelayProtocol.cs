namespace RemoteSupport.App.Services;

/// <summary>
/// Identifiers of the internet relay. A route ID is 16 random bytes in base64url without padding:
/// 22 characters.
/// </summary>
public static class RelayProtocol
{
    public const int RouteIdLength = 22;

    public static bool IsBase64UrlIdentifier(string? value, int length)
    {
        if (value is null || value.Length != length)
        {
            return false;
        }

        foreach (var ch in value)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
            {
                return false;
            }
        }

        return true;
    }
}
