namespace CyroTo.Core.Licensing;

/// <summary>Итог проверки подписанного ответа: принят или считается недоступным.</summary>
public enum CbpStatus { Ok, Unreachable }

/// <summary>Причина отказа политики допуска.</summary>
public enum EntitlementDenial { None, FormFactor, Blank }

/// <summary>Вид операции с модулем, которую судит <see cref="EntitlementPolicy"/>.</summary>
public enum ModuleOperation { Identity, Control, Read, Write }

/// <summary>Ключ устройства: идентификатор установки, открытый ключ и подпись (ES256, P1363).</summary>
public interface IDeviceKeyStore
{
    string InstallId { get; }
    byte[] PublicSpkiDer { get; }
    byte[] SignData(ReadOnlySpan<byte> data);
}

/// <summary>Транспорт к серверу лицензий; <c>null</c> — сервер недоступен.</summary>
public interface ILicenseTransport
{
    Task<TransportResult?> SendAsync(HttpMethod method, string pathWithQuery, byte[]? body, SignedHeaders? headers, CancellationToken ct = default);
}
