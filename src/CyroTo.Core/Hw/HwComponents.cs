/*
 * Reduces raw hardware identifiers to comparable, hashed tokens. HwComponents carries the raw
 * values. UnixHwSource fills them on Linux from DMI files, machine-id, /proc/cpuinfo and HwNet.
 * HwHash.Normalize cleans each value and rejects placeholder or monotonous ones. Wire and File
 * then turn the normalized value into a truncated HMAC-SHA256 token. Wire uses a fixed
 * domain-plus-name key, and File uses a caller-supplied per-machine key. HwId.Display is a
 * separate path: it hashes the trimmed raw values into a short human-readable code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;

namespace CyroTo.Core.Hw;

/// <summary>
/// TCC 硬件指纹的结构化组件。可变字段由具体平台读取（registry / syscall /
/// 文件系统）—— 本包只做轻量文件型实现（Unix 端），保持纯 BCL。
/// </summary>
public sealed record HwComponents(
    string? Plat = null, string? SysSerial = null, string? Board = null, string? Disk = null,
    string? OsId = null, IReadOnlyList<string>? Macs = null, string? Cpu = null, string? BoardModel = null);

/// <summary>
/// HWID 哈希：统一大写 + 折叠空白；≥4 字符非垃圾才算数；
/// 逐组件求 HWID 存；组合型标识把可用组件以空格拼接。
/// </summary>
public static class HwHash
{
    /// <summary>
    /// Placeholder strings that firmware often reports instead of real data. Lookups are ordinal
    /// and case-sensitive, so Normalize checks them only after uppercasing.
    /// </summary>
    private static readonly HashSet<string> JunkValues = new(StringComparer.Ordinal)
    {
        "DEFAULT STRING","SYSTEM SERIAL NUMBER","SERIAL NUMBER",
        "TO BE FILLED BY O.E.M.","TO BE FILLED BY OEM","SYSTEM PRODUCT NAME",
        "SYSTEM MANUFACTURER","SYSTEM VERSION","NONE","NOT SPECIFIED","NOT APPLICABLE",
        "N/A","NA","UNKNOWN","STANDARD","OEM","O.E.M.","0","00000000",
        "03000200-0400-0500-0006-000700080009",
    };

    /// <summary>统一大写 + 折叠空白（制表/换行也按空白折叠），丢弃控制字符。</summary>
    public static string Normalize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length);
        bool pendingSpace = false;
        foreach (char c in value)
        {
            // Whitespace only sets a flag, and the single space is emitted just before the next
            // kept character, so leading and trailing runs vanish. For example, "  ab \t cd\n"
            // becomes "ab cd".
            if (char.IsWhiteSpace(c)) { if (sb.Length > 0) pendingSpace = true; }
            else if (!char.IsControl(c)) { if (pendingSpace) { sb.Append(' '); pendingSpace = false; } sb.Append(c); }
        }
        string n = sb.ToString();
        // 可解析为 GUID 的值统一成带连字符的大写格式。
        if (Guid.TryParse(n, out var g)) n = g.ToString("D").ToUpperInvariant();
        else n = n.ToUpperInvariant();
        // Values shorter than 4 characters are rejected after GUID reformatting, so the length
        // rule applies to the final form.
        if (n.Length < 4 || JunkValues.Contains(n)) return "";
        // 黑名单外但最多只有 2 种不同字符（含分隔符）的单调值仍归为空。
        return DistinctChars(n) <= 2 ? "" : n;
    }

    // 跨 TFM 的零分配计数（最多追踪 2 个不同字符，第 3 个就返回）。
    private static int DistinctChars(string s)
    {
        // Every character at or above 128 shares slot 127, so all non-ASCII characters count as
        // one distinct value. For example, "AAAA" gives 1 and "1-1-1" gives 2, and both are
        // rejected by Normalize.
        Span<bool> seen = stackalloc bool[128];
        int n = 0;
        foreach (char c in s)
        {
            int i = c < 128 ? c : 127;
            if (!seen[i]) { seen[i] = true; if (++n > 2) return n; }
        }
        return n;
    }

    /// <summary>组合型标识：把每组件 Normalize 后以空格拼接；无可用组件 ⇒ null。</summary>
    public static string? Combine(params string?[] parts)
    {
        if (parts is null || parts.Length == 0) return null;
        var ok = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            string n = Normalize(p);
            // Normalize already returns either "" or a string of at least 4 characters, so this
            // keeps exactly the accepted parts, in argument order.
            if (n.Length >= 4) ok.Add(n);
        }
        return ok.Count > 0 ? string.Join(' ', ok) : null;
    }

    /// <summary>线上哈希：HWID = b64url(HMAC-SHA256("cyroto-hwid-v1|"+name, Normalize(value))[:16])。</summary>
    public static string? Wire(string name, string? value)
    {
        string norm = Normalize(value);
        if (norm.Length < 4) return null;
        // The component name is part of the HMAC key, so equal values under different names yield
        // unrelated tokens. Only the first HashBytes bytes of the 32-byte digest are encoded.
        byte[] mac = System.Security.Cryptography.HMACSHA256.HashData(
            Encoding.UTF8.GetBytes("cyroto-hwid-v1|" + name), Encoding.UTF8.GetBytes(norm));
        return Licensing.Base64Url.Encode(mac.AsSpan(0, HashBytes));
    }

    /// <summary>落盘哈希：每台机 stateKey 区分（HMAC-SHA256(stateKey, "name|value")[:16]）。</summary>
    public static string? File(string name, string? value, ReadOnlySpan<byte> stateKey)
    {
        string norm = Normalize(value);
        if (norm.Length < 4) return null;
        // Here the machine key is the HMAC key, and the name is joined into the message, so the
        // same value hashes differently on every machine.
        byte[] mac = System.Security.Cryptography.HMACSHA256.HashData(stateKey,
            Encoding.UTF8.GetBytes(name + "|" + norm));
        return Licensing.Base64Url.Encode(mac.AsSpan(0, HashBytes));
    }

    private const int HashBytes = 16;
    private const int MinLength = 4;
}

/// <summary>机器指纹 Display：SHA-256 的 Hex 编码取前 12 字符，每 4 字符以 '-' 分隔。</summary>
public static class HwId
{
    private const string Domain = "cbhwid/v1";

    /// <summary>硬件指纹总领取（给人读的稳定摘要）。</summary>
    public static string Display(HwComponents hw)
    {
        // Starts from the domain prefix, so an unchanged length afterwards means no component was
        // appended. Macs and BoardModel never contribute, and values are only trimmed, not
        // normalized.
        var sb = new System.Text.StringBuilder(Domain);
        Mu("plat", hw.Plat);
        Mu("sys", hw.SysSerial);
        Mu("board", hw.Board);
        Mu("disk", hw.Disk);
        Mu("os", hw.OsId);
        Mu("cpu", hw.Cpu);
        if (sb.Length == Domain.Length) return "—"; // 无任何可用维度
        string hex = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sb.ToString())));
        // Convert.ToHexString yields uppercase hex; the first 12 characters form three groups,
        // such as "1A2B-3C4D-5E6F".
        return $"{hex[..4]}-{hex.Substring(4, 4)}-{hex.Substring(8, 4)}";

        void Mu(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                sb.Append('|').Append(name).Append('=').Append(value.Trim());
        }
    }
}

/// <summary>Unix 平台的硬件组件采集（Linux /sys/class/dmi/id/* ＋ /etc/machine-id ＋ /proc/cpuinfo
/// ＋ NetworkInterface MAC）。非 Linux 平台字段会是 null。</summary>
public sealed class UnixHwSource : IHwComponentSource
{
    /// <summary>
    /// Disk is always null on this source. OsId falls back to the dbus copy only when
    /// /etc/machine-id is missing, empty or unreadable. BoardModel is already normalized through
    /// Combine.
    /// </summary>
    public HwComponents Collect() => new(
        Plat:      ReadFileTrim("/sys/class/dmi/id/product_uuid"),
        SysSerial: ReadFileTrim("/sys/class/dmi/id/product_serial"),
        Board:     ReadFileTrim("/sys/class/dmi/id/board_serial"),
        Disk:      null,
        OsId:      ReadFileTrim("/etc/machine-id") ?? ReadFileTrim("/var/lib/dbus/machine-id"),
        Macs:      HwNet.Collect(),
        Cpu:       ReadCpuModel(),
        BoardModel: HwHash.Combine(
            ReadFileTrim("/sys/class/dmi/id/board_vendor"),
            ReadFileTrim("/sys/class/dmi/id/board_name"))
    );

    /// <summary>读 UTF-8 并 Trim。失败 / 空 ⇒ null（调用方据此判可用性）。</summary>
    private static string? ReadFileTrim(string path)
    {
        try
        {
            // Any exception, including permission errors on restricted DMI files, becomes null,
            // the same as a missing or blank file.
            if (!File.Exists(path)) return null;
            string text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch { return null; }
    }

    private static string? ReadCpuModel()
    {
        try
        {
            if (!File.Exists("/proc/cpuinfo")) return null;
            foreach (string line in File.ReadLines("/proc/cpuinfo"))
            {
                int idx = line.IndexOf(':');
                if (idx < 0) continue;
                string key = line[..idx].Trim();
                // Returns the value of the first line whose key is "model name" or "Model". Lines
                // without a colon are skipped, and other keys are ignored.
                if (key is "model name" or "Model")
                    return line[(idx + 1)..].Trim();
            }
            return null;
        }
        catch { return null; }
    }
}
