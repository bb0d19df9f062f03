using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CyroTo.Core.Hw;

/// <summary>Windows 平台的硬件组件采集（注册表 MachineGuid ＋ SMBIOS 原始表 ＋ CPU 名称
/// ＋ NetworkInterface MAC）。任何读取失败都按缺失处理。</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHwSource : IHwComponentSource
{
    /// <summary>RawSMBIOSData 头：调用方式、主次版本、DMI 修订、长度（DWORD），之后是表。</summary>
    private const int RawSmbiosHeader = 8;

    public HwComponents Collect()
    {
        var smbios = ReadSmbios();
        // Windows hardware identity is collected from the SMBIOS table read once from the
        // registry, the MachineGuid, the first CPU's name and the MACs. Disk is always null here,
        // the CPU name is trimmed, and BoardModel combines the board vendor and product.
        return new HwComponents(
            Plat:      smbios?.SystemUuid,
            SysSerial: smbios?.SystemSerial,
            Board:     smbios?.BoardSerial,
            Disk:      null,
            OsId:      ReadValue(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            Macs:      HwNet.Collect(),
            Cpu:       ReadValue(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim(),
            BoardModel: HwHash.Combine(smbios?.BoardVendor, smbios?.BoardProduct));
    }

    private static SmbiosInfo? ReadSmbios()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mssmbios\Data");
            // SMBiosData is tried before RawSMBIOSData. The value must be a byte array longer than
            // the 8-byte header, or no SMBIOS data is used.
            if ((key?.GetValue("SMBiosData") ?? key?.GetValue("RawSMBIOSData")) is not byte[] raw || raw.Length <= RawSmbiosHeader)
                return null;
            // The parser starts right after the header, at the first table byte.
            return SmbiosParser.Parse(raw.AsSpan(RawSmbiosHeader));
        }
        catch { return null; }
    }

    private static string? ReadValue(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            // A missing key, a non-string value or an empty string all give null.
            return key?.GetValue(name) is string s && s.Length > 0 ? s : null;
        }
        catch { return null; }
    }
}
