/*
 * Builds paths for per-user data folders and temporary model files from path segments supplied by
 * the web page. SelectPersonalDataRoot picks and normalises the root. CreatePersonalDataDirectory
 * checks each segment, then creates the folder under that root. CreateTemporaryModelPath only
 * composes a randomly named file path.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Welrolio.Runtime.Windows;

/// <summary>
/// 个人数据目录与临时模型路径的安全策略，来自网页的路径片段不得越出根目录。
/// </summary>
public static class SafePathPolicy
{
    private const string ProductFolder = "Welrolio";
    /// <summary>
    /// The extension must be 1 to 10 ASCII letters or digits. \z anchors at the true end, so a
    /// trailing newline fails, unlike with $.
    /// </summary>
    private static readonly Regex FileTypePattern = new(@"^[A-Za-z0-9]{1,10}\z", RegexOptions.CultureInvariant);

    public static string SelectPersonalDataRoot(string commonRoot, string userRoot, bool anonymous)
    {
        // Anonymous users get the user root and others the common root. The error names whichever
        // parameter was chosen.
        var root = anonymous ? userRoot : commonRoot;
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root))
            throw new ArgumentException("个人数据根目录必须是绝对路径。", anonymous ? nameof(userRoot) : nameof(commonRoot));
        // GetFullPath resolves dot segments, so C:\a\..\b becomes C:\b.
        return Path.GetFullPath(root);
    }

    public static string CreatePersonalDataDirectory(string root, string moduleName, string uid, bool sharedAccount)
    {
        ValidatePathSegment(moduleName, nameof(moduleName));
        ValidatePathSegment(uid, nameof(uid));
        var directory = Path.Combine(root, ProductFolder, uid);
        if (!sharedAccount) directory = Path.Combine(directory, moduleName);
        return Directory.CreateDirectory(directory).FullName;
    }

    public static string CreateTemporaryModelPath(string tempRoot, string fileType)
    {
        if (fileType == null || !FileTypePattern.IsMatch(fileType))
            throw new ArgumentException("模型文件类型非法。", nameof(fileType));
        // A 32-hex-digit GUID plus the lower-cased type, so PNG gives <guid>.png. No directory is
        // created here.
        return Path.Combine(tempRoot, ProductFolder, Guid.NewGuid().ToString("N") + "." + fileType.ToLowerInvariant());
    }

    private static void ValidatePathSegment(string value, string parameterName)
    {
        // The explicit separator list covers platforms whose invalid-name set omits backslash or
        // colon.
        if (string.IsNullOrEmpty(value) || value == "." || value == ".." ||
            value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.IndexOfAny(new[] { '\\', '/', ':' }) >= 0)
            throw new ArgumentException("路径片段非法。", parameterName);
    }
}
