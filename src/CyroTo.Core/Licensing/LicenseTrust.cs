namespace CyroTo.Core.Licensing;

/// <summary>
/// Якоря доверия: SPKI Root1 и лицензионных ключей (ресурсы licensing/root1.spki,
/// licensing/lic1.spki). Seq keyring монотонен: откат на меньший или равный seq отвергается.
/// </summary>
public sealed class LicenseTrust
{
    readonly byte[] _root1Spki;
    readonly IReadOnlyDictionary<string, byte[]> _licKeys;
    /// <summary>
    /// Null until the first accepted cbk; until then KeyringSeq is 0 and no kid counts as revoked.
    /// </summary>
    Keyring? _keyring;

    /// <summary>Создаёт доверие с якорями Root1 и лицензионными открытыми ключами.</summary>
    public LicenseTrust(byte[] root1Spki, IReadOnlyDictionary<string, byte[]> licKeys)
    {
        _root1Spki = root1Spki ?? throw new ArgumentNullException(nameof(root1Spki));
        _licKeys = licKeys ?? throw new ArgumentNullException(nameof(licKeys));
    }

    /// <summary>Зашитые лицензионные ключи (kid →SPKI), для проверки документов лицензии.</summary>
    public IReadOnlyCollection<string> LicKids => (IReadOnlyCollection<string>)_licKeys.Keys;

    /// <summary>Текущий seq keyring или 0 до первого принятия cbk (для дельт и cbk-d продления).</summary>
    public int KeyringSeq => _keyring?.Seq ?? 0;

    /// <summary>Принять cbk keyring: проверить подпись якорём Root1 и seq; отказ — во всех формах.</summary>
    public bool UpdateKeyring(string cbkJws)
    {
        JwsResult res;
        // Only kid "root1" maps to a key, so any other kid fails verification.
        try { res = Jws.Verify(cbkJws, "cbk", kid => kid == "root1" ? _root1Spki : null, 16384); }
        catch (JwsException) { return false; }
        var kr = Keyring.Parse(res.Payload);
        // Any seq is taken first; afterwards it must strictly grow: holding 5, seq 5 is rejected
        // and 6 is accepted.
        if (_keyring is not null && kr.Seq <= _keyring.Seq) return false;
        _keyring = kr;
        return true;
    }

    /// <summary>Открытый ключ подписи cbk (из текущего keyring).</summary>
    public byte[]? ResolveSig(string kid) => _keyring?.ResolveSig(kid);

    /// <summary>Открытый лицензионный ключ по kid; отозванный в keyring kid не резолвится.</summary>
    public byte[]? ResolveLic(string kid)
    {
        // A revoked kid yields null even when it is embedded.
        if (_keyring is not null && _keyring.IsRevoked(kid)) return null;
        return _licKeys.TryGetValue(kid, out var k) ? k : null;
    }
}
