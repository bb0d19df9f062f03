namespace CyroTo.Core.Devices;

using Bridges;
using CyroTo.Core.Config;
using CyroTo.Core.Hal;
using System;
using System.Collections.Generic;
using System.Linq;

/// Pure logic behind the bus-speed card. Splitting it from the UI keeps the one
/// decision that can go wrong — which steps a device is offered — testable
/// without an Avalonia toolkit or a loaded window.
public static class BusSpeed {
    /// <summary>
    /// Whole ids, compared ignoring case; "whistle" and "whistle:" ids are recognised before this
    /// list, and any unlisted id is Fixed.
    /// </summary>
    private static readonly string[] BridgeIds = ["ch341", "cyroto-one", "ch347", "ftdi", "cp2112", "cp210x"];

    /// The steps a bridge actually programs, in the order the UI lists them.
    public static readonly IReadOnlyList<(string Label, I2cSpeed Speed)> BridgeSteps = [
        ("20k", I2cSpeed.Low20k),
        ("100k", I2cSpeed.Standard100k),
        ("400k", I2cSpeed.Fast400k),
        ("750k", I2cSpeed.Fast750k),
    ];

    /// Which control this device gets. By driver id, never by position.
    public static BusSpeedKind KindOf(string? deviceId) => string.IsNullOrWhiteSpace(deviceId)
        ? BusSpeedKind.Fixed
        : deviceId.StartsWith("whistle:", StringComparison.OrdinalIgnoreCase) || string.Equals(deviceId, "whistle", StringComparison.OrdinalIgnoreCase)
            ? BusSpeedKind.Whistle
            : BridgeIds.Contains(deviceId, StringComparer.OrdinalIgnoreCase) ? BusSpeedKind.Bridge : BusSpeedKind.Fixed;

    /// The labels this kind's steps are shown and stored under. Fixed has no
    /// steps, so no control is driven for it.
    public static IReadOnlyList<string> Labels(BusSpeedKind kind) => kind switch {
        BusSpeedKind.Bridge => [.. BridgeSteps.Select(s => s.Label)],
        BusSpeedKind.Whistle => [.. Enumerable.Range(1, 10).Select(n => $"{n * 10}k")],
        _ => [],
    };

    /// The step currently configured for this kind, for showing the control once a
    /// device is known. Null for Fixed. A configured speed no bridge step names
    /// shows 100k rather than none, so the control is never blank while a device
    /// is selected.
    public static string? Current(BusSpeedKind kind, AppConfig config) => kind switch {
        BusSpeedKind.Bridge => BridgeSteps.FirstOrDefault(s => s.Speed == config.ParseI2cSpeed()).Label ?? "100k",
        BusSpeedKind.Whistle => $"{WhistleSyncI2cBus.ClampKhz(config.WhistleSpeedKhz)}k",
        _ => null,
    };

    /// Store a choice, and report whether it was one this device actually has.
    /// False for an unknown label leaves the configuration untouched.
    public static bool TryStore(BusSpeedKind kind, string? label, AppConfig config) {
        // Fixed has no labels, so every store for it is refused and the configuration stays as it
        // was.
        if (!IsValid(kind, label)) return false;
        // IsValid has already rejected null. Whistle labels run 10k to 100k in steps of 10, so
        // "30k" stores 30.
        if (kind == BusSpeedKind.Whistle) config.WhistleSpeedKhz = Khz(label!);
        else config.I2cSpeed = BridgeSteps.First(s => s.Label == label).Speed.ToString();
        return true;
    }

    /// <summary>
    /// Labels compare ordinally, so "100K" is refused even though Khz would parse it.
    /// </summary>
    public static bool IsValid(BusSpeedKind kind, string? label)
        => label != null && Labels(kind).Contains(label);

    /// <summary>
    /// "20k" gives 20; a label without digits throws FormatException, so only validated labels
    /// reach it here.
    /// </summary>
    public static int Khz(string label) => int.Parse(label.TrimEnd('k', 'K'));
}
