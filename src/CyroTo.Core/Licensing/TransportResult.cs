using System;
using System.Text;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Сырой ответ транспорта — байты как есть, без интерпретации содержимого: разбор остаётся
/// за чтением пакета или ключа.
/// </summary>
public sealed record TransportResult(int HttpStatus, string? ContentType, byte[] Body)
{
    /// <summary>MIME подписанного конверта (<c>application/jose</c>).</summary>
    public bool IsJose =>
        ContentType != null && ContentType.Contains("application/jose", StringComparison.OrdinalIgnoreCase);

    /// <summary>Тело как текст (UTF-8).</summary>
    public string BodyText => Encoding.UTF8.GetString(Body);
}
