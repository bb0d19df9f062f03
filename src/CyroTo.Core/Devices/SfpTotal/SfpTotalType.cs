namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>Тип слоёв A/B: номер — цифра типа в команде SFP_Total.</summary>
public enum SfpTotalType { Sfp, SfpDd, Xfp, Qsfp, Osfp }
