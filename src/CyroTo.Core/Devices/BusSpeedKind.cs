namespace CyroTo.Core.Devices;

/// Which bus-speed control a device gets (see BusSpeed.KindOf).
public enum BusSpeedKind { Unknown, Fixed, Bridge, Whistle }
