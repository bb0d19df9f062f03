/*
 * Builds the two hash maps sent or stored for a machine, and parses raw SMBIOS tables into serials
 * and a UUID. HwVector.Build runs every HwComponents field through both HwHash.Wire and
 * HwHash.File under one shared name. A component enters a map only when its hash exists. MACs are
 * stored as parallel lists instead of a single string. SmbiosParser walks the structure sequence,
 * where each structure is a formatted area followed by a double-NUL-terminated string set, and
 * returns an SmbiosInfo.
 */
using System;
using System.Collections.Generic;

namespace CyroTo.Core.Hw;

/// <summary>
/// HWID 输出向量：线上哈希（HMAC wire hash，发给 TCC）⊕ 落盘指纹（HMAC
/// file hash）。同键 name（MAC 为列表）。
/// 落盘指纹键每台机器不同，跨机输出天然不相等，永不序列化上送。
/// </summary>
public static class HwVector
{
    private const int MaxMacs = 4;

    /// <summary>
    /// 输出向量：<c>stateKey</c> 是本机落盘指纹 HMAC 密钥（不上行）。
    /// </summary>
    public static (IReadOnlyDictionary<string, object> wire, IReadOnlyDictionary<string, object> file) Build(
        HwComponents c, ReadOnlySpan<byte> stateKey)
    {
        var wire = new Dictionary<string, object>(StringComparer.Ordinal);
        var file = new Dictionary<string, object>(StringComparer.Ordinal);
        // A ReadOnlySpan is a ref struct and cannot be captured by the local function Put, so the
        // key is copied to an array first.
        var key = stateKey.ToArray(); // 局部拷贝，避免 ref-like + stack-only + closure 限制
        // A value that normalizes to nothing produces no entry in either map rather than a null
        // entry.
        void Put(string name, string? value)
        {
            string? w = HwHash.Wire(name, value);
            string? f = HwHash.File(name, value, key);
            if (w is not null) wire[name] = w;
            if (f is not null) file[name] = f;
        }

        Put("plat", c.Plat);
        Put("sys_serial", c.SysSerial);
        Put("board", c.Board);
        Put("disk", c.Disk);
        Put("os_id", c.OsId);
        Put("cpu", c.Cpu);
        Put("board_model", c.BoardModel);

        if (c.Macs is { Count: > 0 })
        {
            var wm = new List<string>(); var fm = new List<string>();
            foreach (var m in c.Macs)
            {
                string? wh = HwHash.Wire("mac", m), fh = HwHash.File("mac", m, key);
                // A MAC is kept only if both hashes exist, so the two lists stay index-aligned.
                // Duplicates are detected by wire hash, and at most MaxMacs entries are kept,
                // taken in the order c.Macs gives them.
                if (wh is null || fh is null || wm.Contains(wh)) continue;
                wm.Add(wh); fm.Add(fh);
                if (wm.Count >= MaxMacs) break;
            }
            if (wm.Count > 0) { wire["mac"] = wm; file["mac"] = fm; }
        }

        return (wire, file);
    }
}

/// <summary>
/// SMBIOS 表解析结果（由 <see cref="SmbiosParser"/> 产出）。
/// </summary>
public sealed record SmbiosInfo(string? SystemUuid, string? SystemSerial, string? BoardSerial, string? BoardVendor = null, string? BoardProduct = null);

/// <summary>
/// 统一解析 SMBIOS 表 —— Windows 端 <c>RawSMBIOSData</c>、Linux 端
/// <c>/sys/firmware/dmi/tables/DMI</c> 读进来的同一份字节。Type 0x01 装 UUID /
/// 系统 SN、0x02 装主板 SN、Type 127 是 end-of-table。解析时显式处理 SMBIOS
/// 版本 2.6+ 字节序：前三段小端、后 8 字节原字节序 —— 手写一遍省得两端各做一次。
/// </summary>
public static class SmbiosParser
{
    public static SmbiosInfo Parse(ReadOnlySpan<byte> table)
    {
        string? uuid = null, systemSerial = null, boardSerial = null, vendor = null, product = null;
        int offset = 0;
        // 循环守恒：每个 structure 长度 ≥ 4 ⇒ offset 单调前进，无显式 iteration cap。
        while (offset + 4 <= table.Length)
        {
            // Each structure header holds a type byte and then the length of its formatted area;
            // the string set starts right after that area.
            byte type = table[offset];
            int length = table[offset + 1];
            // A length below 4, or one that runs past the buffer, stops parsing, and the fields
            // found so far are returned.
            if (length < 4 || offset + length > table.Length) break;

            int stringsStart = offset + length;
            if (type == 0x01)
            {
                // Within type 1, byte 7 holds the string index of the serial, and bytes 8 to 23
                // hold the UUID. The null checks mean the first matching structure wins.
                if (length >= 8 && systemSerial is null) systemSerial = GetString(table, stringsStart, table[offset + 7]);
                if (length >= 24 && uuid is null) uuid = FormatUuid(table.Slice(offset + 8, 16));
            }
            else if (type == 0x02)
            {
                if (length >= 8 && boardSerial is null) boardSerial = GetString(table, stringsStart, table[offset + 7]);
                // For type 2, bytes 4 and 5 are string indices for vendor and product, and byte 7
                // is the string index of the serial.
                if (length >= 6 && vendor is null) vendor = GetString(table, stringsStart, table[offset + 4]);
                if (length >= 6 && product is null) product = GetString(table, stringsStart, table[offset + 5]);
            }

            // Parsing stops if skipping the strings would not move past the current offset; the
            // type-127 check runs after advancing.
            int skipped = SkipStrings(table, stringsStart);
            if (skipped <= offset) break; // safety
            offset = skipped;
            if (type == 127) break; // end-of-table marker
        }
        return new SmbiosInfo(uuid, systemSerial, boardSerial, vendor, product);
    }

    /// <summary>SMBIOS UUID 的"上半段 3 小端化"—— 见 SMBIOS 2.6 §7.2.1.</summary>
    private static string FormatUuid(ReadOnlySpan<byte> b)
    {
        Span<byte> reordered = stackalloc byte[16];
        // The first three UUID fields are reversed, and the last eight bytes are copied as they
        // are. For example, bytes 00 11 22 33 44 55 66 77 begin "33221100-5544-7766-".
        reordered[0] = b[3]; reordered[1] = b[2]; reordered[2] = b[1]; reordered[3] = b[0];
        reordered[4] = b[5]; reordered[5] = b[4];
        reordered[6] = b[7]; reordered[7] = b[6];
        for (int i = 8; i < 16; i++) reordered[i] = b[i];
        string hex = Convert.ToHexString(reordered);
        return $"{hex[..8]}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex[20..]}";
    }

    /// <summary>取结构体字符串区 index 项（1-based；0 ⇒ 空）。trim 空格，按 ASCII 解码。</summary>
    private static string? GetString(ReadOnlySpan<byte> table, int stringsStart, int index)
    {
        if (index == 0) return null;
        // Walks NUL-terminated strings while counting from 1. For example, with "ABC\0XYZ\0\0",
        // index 2 returns "XYZ", and index 3 hits the empty string and returns null.
        int curr = stringsStart, cur = 1;
        while (curr < table.Length)
        {
            int end = curr;
            while (end < table.Length && table[end] != 0) end++;
            if (end == curr) return null; // empty ⇒ end of strings
            if (cur == index) return System.Text.Encoding.ASCII.GetString(table.Slice(curr, end - curr)).Trim();
            curr = end + 1; cur++;
        }
        return null;
    }

    /// <summary>跳过结构体字符串区（双零终止），返回下一个结构体起点。</summary>
    private static int SkipStrings(ReadOnlySpan<byte> table, int stringsStart)
    {
        int curr = stringsStart;
        // An area that starts with two NULs has no strings. Otherwise the scan stops at the first
        // pair of zero bytes, and the result is clamped to the table length.
        if (curr + 1 < table.Length && table[curr] == 0 && table[curr + 1] == 0)
            return curr + 2; // unformed-empty
        while (curr + 1 < table.Length && (table[curr] != 0 || table[curr + 1] != 0))
            curr++;
        return Math.Min(curr + 2, table.Length);
    }
}
