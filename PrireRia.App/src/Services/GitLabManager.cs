using System.Text.RegularExpressions;

namespace PrireRia.App.Services;

public static class GitLabManager
{
    /// <summary>The pupil's GitLab user name: the email's local part, lower case, with any character
    /// GitLab doesn't allow in a user name turned into '_'. ada.lovelace@school.example → ada.lovelace</summary>
    public static string EmailToUsername(string email)
    {
        var at = email.IndexOf('@');
        var local = (at > 0 ? email[..at] : email).ToLowerInvariant();
        return Regex.Replace(local, @"[^a-z0-9._-]", "_");
    }
}
