/*
 * Shared transceiver types: module kinds, a module's vendor, part and serial identity, progress
 * reports, and what a connected device supports, where HasPowerControl defaults to false.
 */
namespace CyroTo.Core.Hal;

public enum TransceiverKind { Unknown = 0, Sfp, SfpPlus, SfpDd, Qsfp, Qsfp28, Qsfp56, QsfpDd, Cfp2, Cfp4, Osfp, Xfp, Gbic, Cmis }

public sealed record TransceiverInfo(string Vendor, string PartNumber, string SerialNumber, TransceiverKind Kind);
public sealed record OperationProgress(string Operation, int Percent, string Message);
public sealed record DeviceCapabilities(string Protocol, bool SelfValidatingWrites, bool RawI2cAccess,
    IReadOnlyList<string> KnownDevices, int MaxTransferBytes, IReadOnlyList<string> SupportedModuleTypes, IReadOnlyList<string> KnownHardwareWarnings, bool HasPowerControl = false);
