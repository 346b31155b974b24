/*
 * Matches a URL against Twitch's badge image pattern and, on success, returns "badge-" plus the
 * lowercased hex id from the URL as the sprite code.
 */
using System.Text.RegularExpressions;

namespace TwitchChat.Core.Chat;

/// <summary>
/// Recognizes Twitch's badge image URLs and derives sprite codes from them.
/// </summary>
internal static class BadgeImage
{
    public const string BaseUrl = "https://static-cdn.jtvnw.net/badges/v1/";

    private static readonly Regex ImageUrl = new Regex(
        @"^https://static-cdn\.jtvnw\.net/badges/v1/([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})/[1-3]\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool TryGetSpriteCode(string url, out string code)
    {
        var match = url == null ? Match.Empty : ImageUrl.Match(url);
        // The trailing size digit (1 to 3) is not part of the code, so all sizes of one badge map
        // to the same sprite.
        code = match.Success ? "badge-" + match.Groups[1].Value.ToLowerInvariant() : null;
        return match.Success;
    }
}
