namespace CyroTo.Core.Hw;

/// <summary>
/// 当前平台的硬件组件来源。
/// </summary>
public interface IHwComponentSource
{
    /// <summary>
    /// WindowsHwSource returns failed reads as null fields rather than throwing.
    /// </summary>
    HwComponents Collect();
}
