namespace CyroTo.Core.Licensing;

/// <summary>
/// Набор заголовков request-подписи. Заполняет RequestSigner.
/// </summary>
public sealed record SignedHeaders(
    string  Install,
    string  Ts,
    string  Nonce,
    string  Sig,
    string? Idem,
    string? Kids);
