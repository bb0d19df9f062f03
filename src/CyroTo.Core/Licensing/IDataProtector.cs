using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Защита учётных данных на диске — выбор платформы выполняется в <see cref="DataProtector.ForCurrentUser"/>.
/// </summary>
public interface IDataProtector
{
    /// <summary>Шифруются ли данные на диске.</summary>
    bool EncryptsAtRest { get; }

    /// <summary>
    /// The result can be read back only through Unprotect of the same implementation.
    /// </summary>
    byte[] Protect(byte[] plaintext);

    /// <remarks>Бросает исключение, если блоб повреждён или привязан к другой учётной записи.</remarks>
    byte[] Unprotect(byte[] blob);
}

/// <summary>
/// Фабрика защитника по платформе: на Windows — DPAPI, иначе — без шифрования
/// (<see cref="IDataProtector.EncryptsAtRest"/> ложно).
/// </summary>
public static class DataProtector
{
    /// <summary>Защитник для текущего пользователя.</summary>
    public static IDataProtector ForCurrentUser() =>
        OperatingSystem.IsWindows() ? new DpapiDataProtector() : new PassthroughDataProtector();
}

/// <summary>
/// DPAPI текущего пользователя: блоб расшифровывается только под той же учётной записью Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiDataProtector : IDataProtector
{
    public bool EncryptsAtRest => true;

    /// <summary>
    /// With null entropy, the blob is bound to the Windows account alone, so any process of that
    /// user can unprotect it.
    /// </summary>
    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] blob) =>
        ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
}

/// <summary>Без шифрования: байты хранятся как есть.</summary>
internal sealed class PassthroughDataProtector : IDataProtector
{
    public bool EncryptsAtRest => false;

    /// <summary>
    /// This returns the same array, so later changes to plaintext also change the stored bytes.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => plaintext;

    /// <summary>
    /// This never throws, so corrupted data is returned rather than rejected.
    /// </summary>
    public byte[] Unprotect(byte[] blob) => blob;
}
