/*
 * Checks untrusted data at the Windows bridge before it is used: image and snapshot sizes, paging
 * arguments, Base64 payloads, bounded stream reads and history ("work") JSON files stored as
 * `.sawj` in one directory. Checks run before any costly step, such as the character count before
 * the UTF-8 byte count or the file length before a read. The history methods build on each other:
 * `ParseWorkJson` does the size and depth checks, and `TryReadWorkFile` wraps it. `ReadWorkPage`
 * lists valid files newest-id first, and `ValidateWorkDirectoryCapacity` is meant to run before
 * `WriteWorkFileAtomically`. Breaking a rule throws; only the `Try` method returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Welrolio.Runtime.Windows;

/// <summary>
/// Windows 平台桥接边界的纯验证策略，避免在 UI 生命周期中重复实现尺寸和载荷约束。
/// </summary>
public static class BridgePayloadPolicy
{
    /// <summary>
    /// Limits ending in Bytes are byte counts; Depth and FileCount are plain counts.
    /// </summary>
    public const long MaximumImageBytes = 32 * 1024 * 1024;
    public const long MaximumMaterialTextureBytes = 64 * 1024 * 1024;
    public const long MaximumBridgeModelBytes = 128L * 1024 * 1024;
    public const long MaximumDownloadedModelBytes = 512L * 1024 * 1024;
    public const long MaximumWorkJsonBytes = 4L * 1024 * 1024;
    public const int MaximumWorkJsonDepth = 64;
    public const long MaximumWorkDirectoryBytes = 512L * 1024 * 1024;
    public const int MaximumWorkFileCount = 1000;
    private const int MaximumSnapshotDimension = 8192;
    private const long MaximumSnapshotPixels = 16L * 1024 * 1024;
    private const int MaximumImageDimension = 8192;
    private const long MaximumImagePixels = 32L * 1024 * 1024;
    private const int MaximumPage = 1000000;
    private const int MaximumPageSize = 100;

    public static void ValidateSnapshotDimensions(int width, int height)
    {
        // The product is computed in long so that 8192×8192 cannot overflow int; 4096×4096 equals
        // the 16 Mi limit and passes.
        if (width <= 0 || height <= 0 || width > MaximumSnapshotDimension || height > MaximumSnapshotDimension ||
            (long)width * height > MaximumSnapshotPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "截图尺寸超出允许范围。");
        }
    }

    public static void ValidatePagination(int page, int pageSize)
    {
        if (page <= 0 || page > MaximumPage) throw new ArgumentOutOfRangeException(nameof(page), "页码超出允许范围。");
        if (pageSize <= 0 || pageSize > MaximumPageSize) throw new ArgumentOutOfRangeException(nameof(pageSize), "每页数量超出允许范围。");
    }

    public static JObject ParseWorkJson(string value) => ParseWorkJson(value, out _);

    public static JObject ParseWorkJson(string value, out long byteCount)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new FormatException("历史记录 JSON 为空。");
        // Every UTF-16 char encodes to at least one UTF-8 byte, so a string longer than the limit
        // in chars must also exceed it in bytes; this rejects it without counting.
        if (value.Length > MaximumWorkJsonBytes) throw new ArgumentException("历史记录 JSON 超过允许大小。", nameof(value));
        byteCount = Encoding.UTF8.GetByteCount(value);
        if (byteCount > MaximumWorkJsonBytes) throw new ArgumentException("历史记录 JSON 超过允许大小。", nameof(value));
        try
        {
            // MaxDepth makes nesting deeper than 64 fail with a JsonException, which the catch
            // turns into FormatException; a null result (JSON `null`) becomes FormatException too.
            return JsonConvert.DeserializeObject<JObject>(value, new JsonSerializerSettings { MaxDepth = MaximumWorkJsonDepth }) ??
                throw new FormatException("历史记录 JSON 必须是 object。");
        }
        catch (JsonException exception)
        {
            throw new FormatException("历史记录 JSON 格式非法。", exception);
        }
    }

    public static bool TryReadWorkFile(string path, out JObject work)
    {
        // On false the out value is null despite the non-nullable type.
        work = null!;
        try
        {
            var file = new FileInfo(path);
            // The on-disk length is checked first so an oversized file is never read into memory.
            if (!file.Exists || file.Length > MaximumWorkJsonBytes) return false;
            work = ParseWorkJson(File.ReadAllText(path, Encoding.UTF8));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or FormatException)
        {
            return false;
        }
    }

    public static void ValidateWorkDirectoryCapacity(
        string directory, string destinationPath, long payloadBytes,
        long maximumDirectoryBytes = MaximumWorkDirectoryBytes, int maximumFileCount = MaximumWorkFileCount)
    {
        // The directory must already pass this check for `payloadBytes` more bytes, so callers
        // pass the new file's size, such as the `byteCount` from `ParseWorkJson`.
        if (payloadBytes < 0 || maximumDirectoryBytes <= 0 || maximumFileCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(payloadBytes));
        if (payloadBytes > maximumDirectoryBytes) throw new InvalidOperationException("历史记录目录超过允许容量。");
        long totalBytes = 0;
        int fileCount = 0;
        bool destinationExists = false;
        foreach (var file in Directory.EnumerateFiles(directory, "*.sawj", SearchOption.TopDirectoryOnly))
        {
            fileCount++;
            // The destination is skipped from the byte total because writing will replace it. This
            // compare only matches if `destinationPath` is in the same form as the enumerated
            // paths (the `directory` argument joined with the file name).
            if (string.Equals(file, destinationPath, StringComparison.OrdinalIgnoreCase))
            {
                destinationExists = true;
                continue;
            }
            totalBytes = checked(totalBytes + new FileInfo(file).Length);
            // Comparing against max minus payload avoids adding the payload to the running total;
            // e.g. with max 512 MiB and payload 4 MiB, existing files may sum to at most 508 MiB.
            if (totalBytes > maximumDirectoryBytes - payloadBytes) throw new InvalidOperationException("历史记录目录超过允许容量。");
        }
        // A new file adds one more entry, so with the default 1000: if 1000 files exist,
        // overwriting one of them passes, but creating a 1001st throws.
        if (fileCount > maximumFileCount || !destinationExists && fileCount >= maximumFileCount)
            throw new InvalidOperationException("历史记录数量超过允许上限。");
    }

    public static void WriteWorkFileAtomically(string destinationPath, string value)
    {
        var directory = Path.GetDirectoryName(destinationPath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            throw new DirectoryNotFoundException("历史记录目录不存在。");
        // The temp file sits in the same directory with a leading dot and a GUID, so the final
        // move or replace stays within one directory, and CreateNew fails instead of overwriting.
        var temporaryPath = Path.Combine(directory,
            "." + Path.GetFileName(destinationPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(value);
                writer.Flush();
                // Flush(true) asks the OS to write the bytes to disk before the swap, so the
                // destination is never left holding a partly written file.
                stream.Flush(true);
            }
            if (File.Exists(destinationPath)) File.Replace(temporaryPath, destinationPath, null);
            else File.Move(temporaryPath, destinationPath);
        }
        finally
        {
            // Runs on success too, but by then the temp file has been moved away; it only removes
            // leftovers when writing or swapping threw.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    public static WorkPage ReadWorkPage(string directory, int page, int pageSize)
    {
        ValidatePagination(page, pageSize);
        // Keys are numeric ids parsed from file names, so order is numeric ("10" after "9"); names
        // that parse to the same id, such as "7" and "007", keep whichever was found first.
        var works = new SortedDictionary<long, string>();
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
        {
            if (!Path.GetExtension(file).Equals(".sawj", StringComparison.OrdinalIgnoreCase)) continue;
            if (!long.TryParse(Path.GetFileNameWithoutExtension(file), out var id) || works.ContainsKey(id)) continue;
            if (!TryReadWorkFile(file, out _)) continue;
            works.Add(id, file);
            // Once more than 1000 valid files are held, the smallest id is evicted, so only the
            // 1000 largest ids remain.
            if (works.Count > MaximumWorkFileCount)
            {
                long oldestId = 0;
                foreach (var key in works.Keys)
                {
                    oldestId = key;
                    break;
                }
                works.Remove(oldestId);
            }
        }

        var sortedFiles = new List<string>(works.Values);
        var skip = checked((page - 1) * pageSize);
        var total = 0;
        var result = new List<JObject>(pageSize);
        // Walks from largest id to smallest and reads each file again. A file that became
        // unreadable since the first pass is skipped and not counted in `total`.
        for (var index = sortedFiles.Count - 1; index >= 0; index--)
        {
            if (!TryReadWorkFile(sortedFiles[index], out var work)) continue;
            if (total >= skip && result.Count < pageSize) result.Add(work);
            total++;
        }
        // Ceiling division: 25 works at pageSize 10 give maximumPage 3; page 3 skips 20 and
        // returns 5 works, and page 4 returns an empty list with total 25.
        var maximumPage = total == 0 ? 0 : (total + pageSize - 1) / pageSize;
        return page > maximumPage
            ? new WorkPage(Array.Empty<JObject>(), total, maximumPage) : new WorkPage(result, total, maximumPage);
    }

    public sealed class WorkPage
    {
        public WorkPage(IReadOnlyList<JObject> works, int total, int maximumPage)
        {
            Works = works;
            Total = total;
            MaximumPage = maximumPage;
        }

        public IReadOnlyList<JObject> Works { get; }
        public int Total { get; }
        public int MaximumPage { get; }
    }

    /// <summary>
    /// Returns only the Base64 text after any data-URL prefix, as a new substring.
    /// </summary>
    public static string GetBase64Payload(string value, long maximumDecodedBytes)
    {
        var segment = GetBase64PayloadSegment(value, maximumDecodedBytes);
        return segment.Source.Substring(segment.Offset, segment.Length);
    }

    /// <summary>
    /// Validates without decoding and returns the payload's offset and length in the original
    /// string, so a caller can decode without copying it first.
    /// </summary>
    public static Base64PayloadSegment GetBase64PayloadSegment(string value, long maximumDecodedBytes)
    {
        if (string.IsNullOrEmpty(value)) throw new FormatException("Base64 数据为空。");
        // Everything up to the first comma is treated as a prefix, e.g. `data:image/png;base64,`;
        // with no comma the whole string is the payload.
        var commaIndex = value.IndexOf(',');
        var offset = commaIndex >= 0 ? commaIndex + 1 : 0;
        var length = value.Length - offset;
        if (length == 0 || length % 4 != 0) throw new FormatException("Base64 数据长度非法。");
        // The largest valid encoded length for the limit, checked before scanning; e.g. a 32 MiB
        // limit allows (33554432+2)/3×4 = 44739244 characters.
        var maximumEncodedChars = checked((maximumDecodedBytes + 2) / 3 * 4);
        if (length > maximumEncodedChars) throw new ArgumentException("Base64 数据超过允许大小。", nameof(value));
        var paddingCount = value.EndsWith("==", StringComparison.Ordinal) ? 2
            : value.EndsWith("=", StringComparison.Ordinal) ? 1 : 0;
        var end = offset + length;
        for (var index = offset; index < end; index++)
        {
            var character = value[index];
            var isBase64 = character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/';
            // '=' is only allowed in the last one or two positions; "QQ==" passes, while "Q==="
            // fails because its first '=' lies before the two-char padding zone.
            var isTerminalPadding = character == '=' && index >= end - paddingCount;
            if (!isBase64 && !isTerminalPadding)
                throw new FormatException("Base64 数据包含非法字符或填充。");
        }
        // Exact decoded size: "QUJD" (4 chars, no padding) gives 3 bytes and "QUI=" gives 2.
        var decodedUpperBound = length / 4L * 3 - paddingCount;
        if (decodedUpperBound > maximumDecodedBytes) throw new ArgumentException("Base64 数据超过允许大小。", nameof(value));
        return new Base64PayloadSegment(value, offset, length);
    }

    public readonly struct Base64PayloadSegment
    {
        public Base64PayloadSegment(string source, int offset, int length)
        {
            Source = source;
            Offset = offset;
            Length = length;
        }

        public string Source { get; }
        public int Offset { get; }
        public int Length { get; }
    }

    public static void ValidateImageDimensions(byte[] data, string expectedFormat)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        int width;
        int height;
        if (expectedFormat.Equals("png", StringComparison.OrdinalIgnoreCase))
        {
            ReadPngDimensions(data, out width, out height);
        }
        else if (expectedFormat.Equals("jpg", StringComparison.OrdinalIgnoreCase) ||
                 expectedFormat.Equals("jpeg", StringComparison.OrdinalIgnoreCase))
        {
            ReadJpegDimensions(data, out width, out height);
        }
        else
        {
            throw new FormatException("不支持的图片格式。");
        }
        // A width or height with the top bit set was read as a negative int and fails here. With
        // the 32 Mi pixel cap, 8192×4096 passes but 8192×4097 does not.
        if (width <= 0 || height <= 0 || width > MaximumImageDimension || height > MaximumImageDimension ||
            (long)width * height > MaximumImagePixels)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "图片像素尺寸超出允许范围。");
        }
    }

    public static void ValidateImageDimensions(byte[] data)
    {
        if (data == null || data.Length < 2) throw new FormatException("图片数据已截断。");
        // Only the first four signature bytes are compared here; `ReadPngDimensions` checks all
        // eight and needs at least 24 bytes.
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) // PNG
        {
            ValidateImageDimensions(data, "png");
            return;
        }
        if (data[0] == 0xFF && data[1] == 0xD8)
        {
            ValidateImageDimensions(data, "jpeg");
            return;
        }
        throw new FormatException("只允许 PNG 或 JPEG 图片数据。");
    }

    public static byte[] ReadBoundedBytes(Stream source, long maximumBytes)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        // The cap must stay below int.MaxValue because the result is a single byte array; the
        // stream is read to its end and is not disposed.
        if (maximumBytes <= 0 || maximumBytes >= int.MaxValue) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        using (var output = new MemoryStream())
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // The check comes before the write, so the buffer never grows past `maximumBytes`
                // and the exception is thrown on the first chunk that exceeds it.
                if (total > maximumBytes) throw new ArgumentException("图片数据超过允许大小。", nameof(source));
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
    }

    private static void ReadPngDimensions(byte[] data, out int width, out int height)
    {
        var signature = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        if (data.Length < 24) throw new FormatException("PNG 数据已截断。");
        for (var index = 0; index < signature.Length; index++)
        {
            if (data[index] != signature[index]) throw new FormatException("PNG signature 非法。");
        }
        // After the 8-byte signature and the 4-byte chunk length, the first chunk type must be
        // IHDR, whose big-endian width and height start at offsets 16 and 20.
        if (data[12] != 0x49 || data[13] != 0x48 || data[14] != 0x44 || data[15] != 0x52)
            throw new FormatException("PNG 缺少 IHDR。");
        width = ReadBigEndianInt32(data, 16);
        height = ReadBigEndianInt32(data, 20);
    }

    private static void ReadJpegDimensions(byte[] data, out int width, out int height)
    {
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) throw new FormatException("JPEG SOI 非法。");
        var offset = 2;
        while (offset < data.Length)
        {
            while (offset < data.Length && data[offset] == 0xFF) offset++;
            if (offset >= data.Length) break;
            var marker = data[offset++];
            // SOI, EOI, TEM and RST0–RST7 carry no length field, so scanning moves on to the next
            // marker.
            if (marker == 0xD8 || marker == 0xD9 || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) continue;
            if (offset + 2 > data.Length) break;
            // The big-endian segment length counts its own two bytes, so `offset + segmentLength`
            // is where the next marker starts.
            var segmentLength = (data[offset] << 8) | data[offset + 1];
            if (segmentLength < 2 || offset + segmentLength > data.Length) throw new FormatException("JPEG segment 已截断。");
            if (IsStartOfFrame(marker))
            {
                if (segmentLength < 7) throw new FormatException("JPEG SOF 已截断。");
                // SOF layout after the length is precision (1 byte), height (2), width (2), hence
                // the offsets 3 to 6 and the minimum length of 7.
                height = (data[offset + 3] << 8) | data[offset + 4];
                width = (data[offset + 5] << 8) | data[offset + 6];
                return;
            }
            // SOS starts entropy-coded data with no length-framed segments, so a frame header that
            // has not appeared by this point is treated as missing.
            if (marker == 0xDA) break;
            offset += segmentLength;
        }
        throw new FormatException("JPEG 缺少 SOF 尺寸信息。");
    }

    private static bool IsStartOfFrame(byte marker)
    {
        // 0xC0–0xCF minus DHT (C4), the reserved JPG marker (C8) and DAC (CC) leaves the SOF
        // variants.
        return marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
    }

    private static int ReadBigEndianInt32(byte[] data, int offset)
    {
        return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
