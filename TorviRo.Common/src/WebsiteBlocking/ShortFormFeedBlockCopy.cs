namespace TorviRo.Common.WebsiteBlocking;

/// <summary>The words the block window shows when a short-form video feed was closed.</summary>
public static class ShortFormFeedBlockCopy
{
    public static string TitleForPlatform(string? platformId) => $"{FeedName(platformId)} is turned off";

    public static string MessageForPlatform(string? platformId)
        => $"{FeedName(platformId)} is blocked on this PC. The rest of the site still works; ask a parent if you need it.";

    /// <summary>
    /// Matched after trimming and lower-casing, and whitespace alone counts as empty. An unknown id
    /// is shown exactly as passed, untrimmed.
    /// </summary>
    private static string FeedName(string? platformId) => platformId?.Trim().ToLowerInvariant() switch
    {
        "youtube" or "youtube-shorts" => "YouTube Shorts",
        "instagram" or "instagram-reels" => "Instagram Reels",
        "facebook" or "facebook-reels" => "Facebook Reels",
        "tiktok" => "TikTok",
        "snapchat" or "snapchat-spotlight" => "Snapchat Spotlight",
        null or "" => "This video feed",
        _ => platformId!,
    };
}
