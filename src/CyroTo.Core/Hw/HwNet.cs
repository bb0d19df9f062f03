/*
 * Lists MAC addresses of physical-looking Ethernet and Wi-Fi adapters as uppercase hex without
 * separators. Collect enumerates every interface and filters each address through IsUsableMac. It
 * drops duplicates and sorts the result ordinally, so the list does not depend on enumeration
 * order. IsUsableMac is public and can be applied to any address.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace CyroTo.Core.Hw;

/// <summary>
/// 枚举本机"实体"以太 / WiFi 网卡 MAC（大写十六进制、已排序去重）。
/// 过滤虚拟机桥接 / VPN / loopback / 全 0 / 组播 / 局管位 —— 这些值是
/// VM / 容器 / 隧道生成的，不稳定。
/// </summary>
public static class HwNet
{
    public static IReadOnlyList<string> Collect()
    {
        var macs = new List<string>();
        try
        {
            // If enumeration throws, the addresses gathered so far are kept and still sorted.
            foreach (NetworkInterface iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] addr = iface.GetPhysicalAddress().GetAddressBytes();
                if (!IsUsableMac(addr, iface.NetworkInterfaceType, iface.Description)) continue;
                string hex = Convert.ToHexString(addr);
                if (!macs.Contains(hex)) macs.Add(hex);
            }
        }
        catch { /* 无 BCL 网络栈 */ }
        macs.Sort(StringComparer.Ordinal);
        return macs;
    }

    public static bool IsUsableMac(ReadOnlySpan<byte> mac, NetworkInterfaceType type, string? description)
    {
        if (mac.Length != 6) return false;
        bool zero = true;
        // The loop stops at the first non-zero byte, leaving zero false; only an all-zero address
        // keeps it true.
        foreach (byte b in mac) if ((zero = b == 0) == false) break;
        if (zero) return false;
        // Bit 0 of the first octet marks group addresses, and bit 1 marks locally assigned ones.
        // Either bit rejects the address, for example a first octet of 0x02.
        if ((mac[0] & 0b00000001) != 0) return false; // 组播
        if ((mac[0] & 0b00000010) != 0) return false; // locally administered

        switch (type)
        {
            case NetworkInterfaceType.Ethernet:
            case NetworkInterfaceType.Wireless80211:
                // The description is lowercased so that it matches the lowercase hints; a null
                // description becomes empty and passes this check.
                string desc = (description ?? "").ToLowerInvariant();
                foreach (string hint in VirtualHints)
                    if (desc.Contains(hint, StringComparison.Ordinal)) return false;
                return true;
            default:
                return false;
        }
    }

    // 仅描述串，不依赖具体网卡厂商 driver 字符串。
    private static readonly string[] VirtualHints =
    {
        "virtual","vmware","hyper-v","vethernet","vbox","virtualbox",
        "tap","tun","loopback","docker","bluetooth","wan miniport","pseudo",
        "npcap","wintun","zerotier","tailscale","wireguard",
    };
}
