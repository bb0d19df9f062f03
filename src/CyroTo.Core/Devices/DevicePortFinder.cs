/*
 * Finds out which known board sits behind a serial port using only OS data: the registry on
 * Windows, sysfs links on Linux and `ioreg` plist output on macOS. Each source reduces to
 * vendor/product ids that MatchPnpId looks up in the static KnownBoards table. IdentifyPorts scans
 * once and returns a port→name map, which PickPortForKind and ProtocolMismatchWarning use with the
 * chosen protocol. Host helpers narrow and normalise port lists. A Windows-only part finds present
 * Whistle USB nodes that have no live COM port and maps COM ports back to serial numbers.
 */
using System.Xml.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CyroTo.Core.Devices;

/// <summary>Узнаёт, какое устройство лежит за COM/serial-портом, — только по данным ОС.</summary>
public static class DevicePortFinder
{
    /// <summary>
    /// Callers treat a return of 0 as "device node located". This tells hardware that is plugged in
    /// apart from registry entries left behind by removed devices.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    /// <summary>
    /// Ids are hex text without a prefix and are compared case-insensitively. Ftdi selects the
    /// registry branch (FTDIBUS with '+' names instead of USB with '&amp;' names) that
    /// ScanWindowsRegistry searches.
    /// </summary>
    public sealed record KnownBoard(
        string Vid,
        IReadOnlyList<string> Pids,
        string Name,
        bool Ftdi);

    /// <summary>Известные платы: идентификатор USB-устройства → имя платы.</summary>
    public static readonly IReadOnlyList<KnownBoard> KnownBoards =
    [
        new("04D8", ["000A"], "SFPTotal PG-series", Ftdi: false),
        new("03EB", ["204B"], "SFPTotal Board", Ftdi: false),
        new("0403", ["6001", "6015"], "SFPTotal Whistle", Ftdi: true),
        new("1A86", ["55DA", "55DB", "55DC", "55DD", "55DE"], "CH347 UART", Ftdi: false),
    ];

    // ---- Порт из выбранного протокола ----
    /// <summary>Порт, подходящий для выбранного протокола: на плате Whistle или на любой другой.</summary>
    public static string? PickPortForKind(
        bool whistle, IReadOnlyList<string> ports,
        IReadOnlyDictionary<string, string> identified, HostOs? os = null)
    {
        // With Whistle chosen there is no fallback, so null means no identified Whistle port is in
        // the list.
        if (whistle)
            return ports.FirstOrDefault(p => identified.TryGetValue(p, out var name) && IsWhistleBoard(name));
        // The os argument overrides host detection; it affects only the fallback filter below.
        var host = os ?? CurrentOs;
        // First pass: a port identified as a known board that is neither Whistle nor foreign.
        // Second pass: a port that is unidentified or neither, and that passes IsAutoCandidate.
        // Example on Windows: ports [COM3, COM4] with only COM3 identified as a Whistle board
        // gives no first-pass hit, and the second pass returns COM4.
        return ports.FirstOrDefault(p => identified.TryGetValue(p, out var name)
                   && !IsWhistleBoard(name) && !IsForeignBoard(name))
            // Своя плата не найдена — первый порт, подходящий для хоста и не опознанный как
            // Whistle или чужая плата.
            ?? ports.FirstOrDefault(p => (!identified.TryGetValue(p, out var name)
                                          || (!IsWhistleBoard(name) && !IsForeignBoard(name)))
                                         && IsAutoCandidate(p, host));
    }

    // ---- Сопоставление с платами ----
    /// <summary>Имя платы по `PNPDeviceID` (или строке с VID/PID) устройства.</summary>
    public static string? MatchPnpId(string? pnpDeviceId)
    {
        // Null or empty input yields null without touching the table.
        if (string.IsNullOrEmpty(pnpDeviceId)) return null;
        // Boards are tried in table order. The first board whose VID fragment and one of whose PID
        // fragments both occur anywhere in the string gives the name.
        foreach (var board in KnownBoards)
        {
            // The separator between VID and PID is not checked. Windows-style "&" ids and the "+"
            // strings built for Linux and macOS therefore both match.
            if (!Contains(pnpDeviceId, "VID_" + board.Vid)) continue;
            foreach (var pid in board.Pids)
                if (Contains(pnpDeviceId, "PID_" + pid)) return board.Name;
        }
        return null;
    }

    /// <summary>
    /// Ignoring case lets lower-case hex from sysfs match the upper-case table entries.
    /// </summary>
    private static bool Contains(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>Плата CH347 UART — чужая для нас плата: не наш протокол.</summary>
    public static bool IsForeignBoard(string? boardName)
        => !string.IsNullOrEmpty(boardName)
           && boardName.StartsWith("CH347", StringComparison.OrdinalIgnoreCase);

    /// <summary>Плата семейства Whistle (по имени платы).</summary>
    public static bool IsWhistleBoard(string? boardName)
        => !string.IsNullOrEmpty(boardName)
           && boardName.Contains("Whistle", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Предупреждение об «ошибке перепутанного провода»: выбранный протокол не подходит плате на порту.
    /// </summary>
    public static string? ProtocolMismatchWarning(bool selectedIsWhistle, string? boardOnPort)
    {
        // Unidentified ports never produce a warning.
        if (string.IsNullOrEmpty(boardOnPort)) return null;
        // Foreign boards count as non-Whistle. Selecting Whistle on one of them warns, but
        // selecting the other protocol on one does not.
        bool boardIsWhistle = IsWhistleBoard(boardOnPort);
        if (selectedIsWhistle && !boardIsWhistle)
            return $"Выбран протокол Whistle, но на порту — «{boardOnPort}». Чтение/запись, скорее всего, не пройдут: выберите подходящий протокол.";
        if (!selectedIsWhistle && boardIsWhistle)
            return $"Выбран протокол SFPTotal, но на порту — Whistle («{boardOnPort}»). Чтение/запись, скорее всего, не пройдут: выберите протокол Whistle.";
        return null;
    }

    // ---- Виды хоста ----
    public enum HostOs { Windows, Linux, MacOS, Other }
    /// <summary>
    /// Evaluated on every read. Hosts outside the three checks report Other.
    /// </summary>
    public static HostOs CurrentOs
    {
        get
        {
            if (OperatingSystem.IsWindows()) return HostOs.Windows;
            if (OperatingSystem.IsLinux()) return HostOs.Linux;
            if (OperatingSystem.IsMacOS()) return HostOs.MacOS;
            return HostOs.Other;
        }
    }

    /// <summary>Порт подходит для автоподбора: на Linux — ttyUSB/ttyACM, на macOS — USB-порты cu.*.</summary>
    public static bool IsAutoCandidate(string port, HostOs? os = null)
    {
        // Stripping "/dev/" accepts both "/dev/ttyUSB0" and "ttyUSB0". Example on MacOS:
        // "/dev/cu.usbserial-1" becomes "cu.usbserial-1", which starts with "cu." and contains
        // "usb", so it is true. On Windows and Other every port passes.
        var name = port.StartsWith("/dev/", StringComparison.Ordinal) ? port[5..] : port;
        return (os ?? CurrentOs) switch
        {
            HostOs.Linux => name.StartsWith("ttyUSB", StringComparison.Ordinal)
                            || name.StartsWith("ttyACM", StringComparison.Ordinal),
            HostOs.MacOS => name.StartsWith("cu.", StringComparison.Ordinal)
                            && (name.Contains("usb", StringComparison.OrdinalIgnoreCase)
                                || name.StartsWith("cu.SLAB", StringComparison.OrdinalIgnoreCase)),
            _ => true,
        };
    }

    // ---- Полный список портов ----
    /// <summary>
    /// На macOS — только `/dev/cu.*` без системных портов и без повторов; на других ОС — все порты.
    /// </summary>
    public static string[] FilterPorts(IEnumerable<string> ports, HostOs os)
        => os == HostOs.MacOS
            ? ports.Where(p => p.StartsWith("/dev/cu.", StringComparison.Ordinal))
                   .Where(p => !MacSystemPorts.Any(s =>
                       p.EndsWith("." + s, StringComparison.OrdinalIgnoreCase)))
                   .Distinct(StringComparer.Ordinal)
                   .ToArray()
            : ports.ToArray();

    /// <summary>
    /// FilterPorts drops a port when it ends with "." plus one of these names, e.g.
    /// "/dev/cu.Bluetooth-Incoming-Port". Duplicates are removed only on MacOS.
    /// </summary>
    private static readonly string[] MacSystemPorts =
        ["Bluetooth-Incoming-Port", "debug-console", "wlan-debug"];

    /// <summary>cu-пара для tty-порта на macOS, если она существует.</summary>
    public static string MacCalloutPath(string port, Func<string, bool> exists)
    {
        // Any path that is not "/dev/tty.*" is returned unchanged.
        if (!port.StartsWith("/dev/tty.", StringComparison.Ordinal))
            return port;
        // Example: "/dev/tty.usbserial-1" becomes "/dev/cu.usbserial-1", which is used only if the
        // exists callback accepts it; otherwise the tty path is kept.
        var cu = "/dev/cu." + port["/dev/tty.".Length..];
        return exists(cu) ? cu : port;
    }

    // ---- Windows: реестр ----
    /// <summary>Windows: порт → плата по `PortName` в <c>Device Parameters</c> узлов известных плат.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Dictionary<string, string> ScanWindowsRegistry()
    {
        // Case-insensitive keys let "com3" find an entry stored as "COM3".
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // One branch scan runs for each board/PID pair. A port found by several pairs keeps the
        // name written last.
        foreach (var board in KnownBoards)
        foreach (var pid in board.Pids)
        {
            // Fragments are "VID_x+PID_y" under FTDIBUS and "VID_x&PID_y" under USB, matching how
            // each branch names its keys.
            if (board.Ftdi)
                ScanBranch(result, @"SYSTEM\CurrentControlSet\Enum\FTDIBUS", "VID_" + board.Vid + "+PID_" + pid,
                           board.Name, ftdi: true);
            else
                ScanBranch(result, @"SYSTEM\CurrentControlSet\Enum\USB", "VID_" + board.Vid + "&PID_" + pid,
                           board.Name, ftdi: false);
        }
        return result;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ScanBranch(Dictionary<string, string> result, string branch,
                                   string vidPidFragment, string name, bool ftdi)
    {
        // Any registry error ends this branch silently, so the result simply has fewer entries.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(branch);
            // A missing branch key gives null and adds nothing.
            if (key == null) return;
            if (ftdi)
            {
                // Under FTDIBUS an instance name is the fragment followed by more text, so a
                // prefix test is used. Only its "0000" child's Device Parameters is read.
                foreach (var sub in key.GetSubKeyNames())
                    if (sub.StartsWith(vidPidFragment, StringComparison.OrdinalIgnoreCase))
                        ReadPortName(key, sub + @"\0000\Device Parameters", result, name);
            }
            else
            {
                foreach (var sub in key.GetSubKeyNames())
                {
                    // Accepts the exact VID/PID key or composite-device keys with an "&MI_"
                    // suffix. Every instance under an accepted key is read.
                    if (!sub.Equals(vidPidFragment, StringComparison.OrdinalIgnoreCase)
                        && !sub.StartsWith(vidPidFragment + "&MI_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    using var pair = key.OpenSubKey(sub);
                    if (pair == null) continue;
                    foreach (var instance in pair.GetSubKeyNames())
                        ReadPortName(pair, instance + @"\Device Parameters", result, name);
                }
            }
        }
        catch { }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ReadPortName(RegistryKey parent, string subPath,
                                     Dictionary<string, string> result, string name)
    {
        try
        {
            using var dp = parent.OpenSubKey(subPath);
            // Only a non-empty string PortName is recorded; it overwrites any earlier board for
            // the same port.
            if (dp?.GetValue("PortName") is string port && port.Length > 0)
                result[port] = name;
        }

        catch { }
    }

    // ---- Опознание по одному порту ----
    /// <summary>
    /// Имя платы на порту ОС (<c>/dev/ttyUSB0</c>, <c>/dev/cu.usbmodemXXXX</c>, <c>COMn</c>);
    /// <c>null</c> — платы нет.
    /// </summary>
    public static string? IdentifyPort(string? portName)
    {
        // Null or empty names are not looked up.
        if (string.IsNullOrEmpty(portName)) return null;
        // Each call rescans the whole source; IdentifyPorts pays that cost once for many ports.
        if (OperatingSystem.IsWindows())
            return ScanWindowsRegistry().TryGetValue(portName, out var name) ? name : null;
        if (OperatingSystem.IsLinux()) return IdentifyPortLinux(portName);
        if (OperatingSystem.IsMacOS()) return LookupMacPort(ScanMacIoreg(), portName);
        return null;
    }

    /// <summary>Опознать много портов за один проход (дорогое чтение `sysfs`/`ioreg`/реестра).</summary>
    public static IReadOnlyDictionary<string, string> IdentifyPorts(IEnumerable<string> ports)
    {
        // A caller's collection is used directly; any other sequence is materialised once.
        var all = ports as ICollection<string> ?? ports.ToList();
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (OperatingSystem.IsWindows())
        {
            var map = ScanWindowsRegistry();
            foreach (var p in all) if (map.TryGetValue(p, out var n)) result[p] = n;
            return result;
        }
        // Linux has no bulk scan: each port resolves its own sysfs link.
        if (OperatingSystem.IsLinux())
        {
            foreach (var p in all) if (IdentifyPortLinux(p) is { } n) result[p] = n;
            return result;
        }
        if (OperatingSystem.IsMacOS())
        {
            var map = ScanMacIoreg();
            foreach (var p in all) if (LookupMacPort(map, p) is { } n) result[p] = n;
        }
        // Hosts other than the three known ones get an empty map.
        return result;
    }

    // ---- Linux: `sysfs` ----
    /// <summary>
    /// Linux: плата, к которой относится порт, — по разрешённой ссылке
    /// <c>/sys/class/tty/&lt;X&gt;/device</c> и идентификатору USB над ней.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static string? IdentifyPortLinux(string portName)
    {
        // Any exception while resolving, including the link-hop limit in RealPath, yields null.
        try
        {
            var name = portName.StartsWith("/dev/", StringComparison.Ordinal) ? portName[5..] : portName;
            // The sysfs entry is a symlink to the device directory; Directory.Exists follows it.
            var link = "/sys/class/tty/" + name + "/device";
            if (!Directory.Exists(link)) return null;
            // Resolves the link through FileInfo.LinkTarget and then walks up the resolved
            // directory tree.
            return IdentifyFromDeviceDir(RealPath(link,
                p => new FileInfo(p).LinkTarget));
        }
        catch { return null; }
    }

    /// <summary>Разрешить цепочку ссылок пути на файловой системе, читаемой через <paramref name="readLink"/>.</summary>
    internal static string RealPath(string path, Func<string, string?> readLink)
    {
        // parts holds the resolved prefix. pending holds the remaining components, with the next
        // one on top.
        var parts = new List<string>();
        // Reversing before pushing makes Pop yield components left to right: "/a/b" pops "a"
        // first.
        var pending = new Stack<string>(path.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Reverse());
        int links = 0;
        while (pending.Count > 0)
        {
            var part = pending.Pop();
            if (part == ".") continue;
            // ".." drops the last resolved component; at the root it is ignored.
            if (part == "..")
            {
                if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                continue;
            }
            // Each growing prefix is tested for being a link, so links in the middle of the path
            // are followed too.
            var cur = "/" + string.Join('/', parts.Append(part));
            var target = readLink(cur);
            if (target == null)
            {
                parts.Add(part);
                continue;
            }
            // More than 40 hops throws IOException, which bounds link loops.
            if (++links > 40)
                throw new IOException("Слишком длинная цепочка ссылок: " + path);
            // The link component was never added to parts, so a relative target resolves against
            // its directory. Example: parts [sys,class,tty,ttyUSB0] with target
            // "../../../devices/x/y" pops three components to [sys] and gives "/sys/devices/x/y".
            if (target.StartsWith('/'))
                parts.Clear();                    // абсолютная цель — разбираем с корня
            foreach (var t in target.Split(['/'], StringSplitOptions.RemoveEmptyEntries).Reverse())
                pending.Push(t);
        }
        // If every component was removed, the result is "/".
        return "/" + string.Join('/', parts);
    }

    /// <summary>
    /// Подниматься от каталога устройства (не более 8 уровней) до первого каталога с
    /// `idVendor`/`idProduct` и сверить их с известными платами.
    /// </summary>
    internal static string? IdentifyFromDeviceDir(string? startDir)
    {
        var dir = startDir;
        // At most 8 directories are checked, counting the start directory. A null or empty start
        // returns null at once.
        for (var depth = 0; depth < 8 && !string.IsNullOrEmpty(dir); depth++)
        {
            var v = Path.Combine(dir, "idVendor");
            var p = Path.Combine(dir, "idProduct");
            // The first directory with both files decides. If its ids are unknown the result is
            // null, and no higher directory is tried.
            if (File.Exists(v) && File.Exists(p))
            {
                // `sysfs` хранит идентификатор в нижнем регистре, плата сверяется без учёта регистра.
                var vid = File.ReadAllText(v).Trim();
                var pid = File.ReadAllText(p).Trim();
                // The "VID_…+PID_…" form reuses MatchPnpId's substring matching.
                return MatchPnpId($"VID_{vid}+PID_{pid}");
            }
            var parent = Path.GetDirectoryName(dir);
            // Stops at the root, where the parent is empty or equal to dir.
            if (string.IsNullOrEmpty(parent) || parent == dir) break;
            dir = parent;
        }
        return null;
    }

    // ---- macOS: `ioreg` ----
    /// <summary>
    /// macOS: `/dev`-имена (`IOCalloutDevice` → `cu.*`, `IODialinDevice` → `tty.*`) устройств
    /// с USB-идентификатором известной платы.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    private static Dictionary<string, string> ScanMacIoreg()
    {
        // Сначала IOUSBHostDevice (новые macOS), затем IOUSBDevice.
        foreach (var cls in new[] { "IOUSBHostDevice", "IOUSBDevice" })
        {
            try
            {
                // "-a" asks for plist XML, which ParseIoregPlist reads; "-c" limits output to the
                // given class.
                var psi = new System.Diagnostics.ProcessStartInfo("ioreg", "-a -r -l -c " + cls)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p == null) continue;
                // Output is read to the end before the wait, and the wait is capped at 5 000 ms.
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5_000);
                var found = ParseIoregPlist(text);
                // The first class yielding any match wins. An empty result or an exception moves
                // on to the next class.
                if (found.Count > 0) return found;
            }
            catch
            {
                // следующий класс
            }
        }
        // If neither class matched, an empty case-insensitive map is returned.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Пары «порт → плата» из plist-вывода <c>ioreg -a</c>.</summary>
    internal static Dictionary<string, string> ParseIoregPlist(string plistXml)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        XDocument doc;
        // Unparseable output gives an empty map instead of an exception.
        try { doc = XDocument.Parse(plistXml); }
        catch { return map; }
        // Every dict at any depth is a candidate device.
        foreach (var dict in doc.Descendants("dict"))
        {
            var pairs = PlistPairs(dict);
            // ioreg stores ids as decimal integers; a dict missing either id, or holding
            // non-integer text, is skipped.
            if (!pairs.TryGetValue("idVendor", out var vid)
                || !pairs.TryGetValue("idProduct", out var pid)
                || !int.TryParse(vid.Value, out var vidN)
                || !int.TryParse(pid.Value, out var pidN))
                continue;
            // Ids are rendered as 4-digit upper-case hex: 4660 becomes "1234".
            var name = MatchPnpId($"VID_{vidN:X4}+PID_{pidN:X4}");
            if (name == null) continue;
            // Свойства USB — в этом же словаре и вложенных; имена портов — строковыми элементами.
            foreach (var child in dict.Descendants("dict"))
                foreach (var (key, value) in PlistPairs(child))
                    if ((key == "IOCalloutDevice" || key == "IODialinDevice")
                        && value.Name.LocalName == "string" && value.Value.Length > 0)
                        map[value.Value] = name;
        }
        return map;
    }

    /// <summary>
    /// Pairs each "key" element with the next sibling element; a value without a preceding key is
    /// ignored. Only direct children are read, and a repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, XElement> PlistPairs(XElement dict)
    {
        var map = new Dictionary<string, XElement>(StringComparer.Ordinal);
        string? key = null;
        foreach (var node in dict.Elements())
        {
            if (node.Name.LocalName == "key") { key = node.Value; continue; }
            if (key == null) continue;
            map[key] = node;
            key = null;
        }
        return map;
    }

    /// <summary>Пара для порта ОС: полное совпадение, иначе — с точностью до <c>cu.</c>/<c>tty.</c>.</summary>
    internal static string? LookupMacPort(IReadOnlyDictionary<string, string> map, string portName)
    {
        // An exact name match is tried before the slower tail comparison.
        if (map.TryGetValue(portName, out var exact)) return exact;
        // Example: "/dev/tty.usbmodem1" has the tail "usbmodem1", which matches a map entry
        // "/dev/cu.usbmodem1". A bare "/dev/cu." has an empty tail and gives null.
        var tail = MacPortTail(portName);
        if (tail.Length == 0) return null;
        // With several tail matches, the first in dictionary enumeration order is returned.
        foreach (var (dev, name) in map)
            if (MacPortTail(dev).Equals(tail, StringComparison.OrdinalIgnoreCase))
                return name;
        return null;
    }

    private static string MacPortTail(string dev)
    {
        var name = dev.StartsWith("/dev/", StringComparison.Ordinal) ? dev[5..] : dev;
        if (name.StartsWith("cu.", StringComparison.OrdinalIgnoreCase)) return name[3..];
        if (name.StartsWith("tty.", StringComparison.OrdinalIgnoreCase)) return name[4..];
        return name;
    }

    /// <summary>Whistle по серийному номеру — для профиля SFPTotal Whistle.</summary>
    public static bool IsWhistleSerial(string? serial)
        => !string.IsNullOrEmpty(serial)
           && serial.StartsWith("SFPT-W", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Product id and serial of a board that can only be reached without a COM port.
    /// </summary>
    public sealed record FtdiUsbBoard(string Pid, string Serial);

    /// <summary>
    /// Присутствующие USB-узлы Whistle, у которых нет живого COM-порта (видны только через D2XX).
    /// </summary>
    internal static IReadOnlyList<FtdiUsbBoard> SelectD2xxOnlyWhistles(
        IEnumerable<FtdiUsbNode> nodes, IEnumerable<string> livePorts)
    {
        // Case-insensitive so "com5" and "COM5" count as the same live port.
        var live = new HashSet<string>(livePorts, StringComparer.OrdinalIgnoreCase);
        // A node is kept only if it is present, its serial passes IsWhistleSerial, and it has no
        // port name or its port is not live.
        return nodes
            .Where(n => n.Present && IsWhistleSerial(n.Serial)
                        && (n.PortName == null || !live.Contains(n.PortName)))
            .Select(n => new FtdiUsbBoard(n.Pid, n.Serial))
            .ToArray();
    }

    /// <summary>
    /// Платы Whistle, на которых видна только D2XX (Windows); на других ОС — пусто.
    /// </summary>
    public static IReadOnlyList<FtdiUsbBoard> FindD2xxOnlyWhistles(IEnumerable<string> livePorts)
    {
        // Off Windows the result is always empty.
        if (!OperatingSystem.IsWindows())
            return [];
        // Any failure, including a table with no Whistle board, yields an empty list.
        try { return SelectD2xxOnlyWhistles(ScanFtdiUsbNodes(), livePorts); }
        catch { return []; }
    }

    /// <summary>
    /// Presence check for one pid/serial using the same instance-id form as ScanFtdiUsbNodes;
    /// always false off Windows.
    /// </summary>
    internal static bool IsFtdiUsbPresent(string pid, string serial)
        => OperatingSystem.IsWindows()
           && CM_Locate_DevNodeW(out _, $@"USB\VID_0403&PID_{pid}\{serial}", 0) == 0;

    /// <summary>
    /// PortName is null when no FTDIBUS entry or PortName value was readable.
    /// </summary>
    internal sealed record FtdiUsbNode(string Pid, string Serial, bool Present, string? PortName);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<FtdiUsbNode> ScanFtdiUsbNodes()
    {
        var result = new List<FtdiUsbNode>();
        // First throws if the table has no Whistle board; FindD2xxOnlyWhistles catches that.
        var board = KnownBoards.First(b => IsWhistleBoard(b.Name));
        foreach (var pid in board.Pids)
        {
            using var usb = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Enum\USB\VID_{board.Vid}&PID_{pid}");
            // A missing USB key for this PID contributes nothing.
            if (usb == null) continue;
            foreach (var serial in usb.GetSubKeyNames())
            {
                // Имена с '&' — не серийные номера FTDI.
                if (serial.Contains('&')) continue;
                // Узел может остаться в реестре и без устройства: наличие проверяет CM_Locate_DevNodeW.
                bool present = CM_Locate_DevNodeW(out _, $@"USB\VID_{board.Vid}&PID_{pid}\{serial}", 0) == 0;
                string? port = null;
                try
                {
                    // The FTDIBUS instance is VID+PID+serial with channel letter "A" appended, the
                    // format FtdiSerialFromInstance parses; only channel A is read.
                    using var dp = Registry.LocalMachine.OpenSubKey(
                        $@"SYSTEM\CurrentControlSet\Enum\FTDIBUS\VID_{board.Vid}+PID_{pid}+{serial}A\0000\Device Parameters");
                    port = dp?.GetValue("PortName") as string;
                }
                catch { }

                // Absent nodes are added too; SelectD2xxOnlyWhistles filters them.
                result.Add(new FtdiUsbNode(pid, serial, present, port));
            }
        }
        return result;
    }

    /// <summary>Серийный номер FTDI-платы на COM-порту (Windows): <c>null</c> — не FTDI / узла нет.</summary>
    public static string? FtdiSerialForPort(string? port)
    {
        // A null port or a non-Windows host gives null without any registry access.
        if (port is null || !OperatingSystem.IsWindows()) return null;
        try
        {
            using var ftdi = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\FTDIBUS");
            if (ftdi == null) return null;
            // The first instance whose "0000" PortName equals the port, ignoring case, decides.
            // Registry errors end the search with null.
            foreach (var instance in ftdi.GetSubKeyNames())
            {
                using var dp = ftdi.OpenSubKey(instance + @"\0000\Device Parameters");
                if (string.Equals(dp?.GetValue("PortName") as string, port,
                                  StringComparison.OrdinalIgnoreCase))
                    return FtdiSerialFromInstance(instance);
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Серийный номер из имени узла <c>VID_0403+PID_6001+&lt;serial&gt;A</c>: последняя буква
    /// (<c>A</c>…<c>D</c>) — номер канала и в серийный номер не входит; имена с <c>&amp;</c> — не узлы FTDI.
    /// </summary>
    internal static string? FtdiSerialFromInstance(string instance)
    {
        // Example: "VID_X+PID_Y+S123B" gives parts[2] "S123B" with channel 'B', so "S123" is
        // returned.
        var parts = instance.Split('+');
        // Requires exactly three '+' parts, a third part of at least two characters, and no '&' in
        // it.
        if (parts.Length != 3 || parts[2].Length < 2 || parts[2].Contains('&')) return null;
        var serial = parts[2];
        var channel = serial[^1];
        // A last character outside A–D means the name is not treated as an instance, so null is
        // returned.
        return channel is >= 'A' and <= 'D' ? serial[..^1] : null;
    }
}
