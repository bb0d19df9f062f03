using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Хранилище лицензионного состояния: device key, state key и запись лицензии.
/// Секреты хранятся защищёнными через IDataProtector.
/// </summary>
public sealed partial class LocalLicenseStorage
{
    private const string InstallKeyFile   = "install.key";
    private const string StateKeyFile     = "state.key";
    private const string LicenseFile      = "license.json";

    private static readonly JsonSerializerOptions J = new() { WriteIndented = true };

    /// <summary>Таймаут межпроцессного мьютекса — не бесконечность; превышение → TimeoutException (не зависание).</summary>
    internal TimeSpan LockTimeout { get; set; } = TimeSpan.FromSeconds(10);

    private readonly string _dir;
    private readonly IDataProtector _protector;
    private readonly string _mutexName;   // zero-config per-storage-dir имя — без мьютекса lost-update

    public LocalLicenseStorage(string dir, IDataProtector? protector = null)
    {
        _dir = dir ?? throw new ArgumentNullException(nameof(dir));
        _protector = protector ?? DataProtector.ForCurrentUser();
        // The directory must exist before any file access. The mutex name hashes the path string
        // exactly as given, so two spellings of one directory get different mutexes.
        Directory.CreateDirectory(_dir);
        // имя мьютекса выводится из пути каталога хранилища.
        _mutexName = "cbx-lic-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_dir))).Substring(0, 16);
    }

    /// <summary>
    /// Выполняет операцию под межпроцессным мьютексом хранилища, чтобы процессы,
    /// работающие с одним каталогом, не теряли обновления друг друга.
    /// </summary>
    private T WithLock<T>(Func<T> op)
    {
        // zero-config per-storage-dir имя защищает от lost-update между всеми процессами,
        // использующими это хранилище, без конфигурации в appsettings.
        using var shared = new System.Threading.Mutex(false, _mutexName);
        var acquired = false;
        try
        {
            // An abandoned mutex is still acquired by this thread, so the operation proceeds.
            // Targets are only replaced by atomic rename, so the crashed holder cannot have left a
            // half-written file.
            try { acquired = shared.WaitOne(LockTimeout); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired)
                throw new TimeoutException("Не удалось захватить хранилище ключей лицензии");
            return op();
        }
        finally
        {
            // Release only when owned; ReleaseMutex on a mutex this thread does not own throws.
            if (acquired)
            {
                try { shared.ReleaseMutex(); } catch { /* disposed/ownership lost after an exception */ }
            }
        }
    }

    /// <summary>Загружает или создаёт ECDSA device key. Файл лежит protected через _protector.</summary>
    public EcdsaDeviceKeyStore LoadOrCreateDeviceKey()
    {
        return WithLock(() =>
        {
            var path = Path.Combine(_dir, InstallKeyFile);
            if (File.Exists(path))
            {
                // plain is wiped even on success, so FromPkcs8 must not keep the array it is
                // given.
                byte[]? plain = null;
                try
                {
                    // Only crypto and format failures lead to regenerating the key; I/O errors
                    // propagate to the caller.
                    plain = _protector.Unprotect(File.ReadAllBytes(path));
                    return EcdsaDeviceKeyStore.FromPkcs8(plain);
                }
                catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
                {
                    // устаревший/битый материал → пересоздать
                }
                finally { if (plain != null) CryptographicOperations.ZeroMemory(plain); }
            }

            var fresh = EcdsaDeviceKeyStore.Create();
            // Only the exported copy is wiped; fresh still holds the key for the caller.
            var bytes = fresh.ExportPkcs8();
            try { WriteSecret(path, bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            return fresh;
        });
    }

    /// <summary>Загружает или создаёт 32-байт state key. Хранится protected.</summary>
    public byte[] LoadOrCreateStateKey()
    {
        return WithLock(() =>
        {
            var path = Path.Combine(_dir, StateKeyFile);
            if (File.Exists(path))
            {
                try
                {
                    var plain = _protector.Unprotect(File.ReadAllBytes(path));
                    // A decrypted key of any length other than 32 bytes is treated as corrupt and
                    // replaced.
                    if (plain.Length == 32) return plain;
                }
                catch (Exception ex) when (ex is CryptographicException or ArgumentException or FormatException)
                {
                    // битый → пересоздать
                }
            }

            var fresh = RandomNumberGenerator.GetBytes(32);
            WriteSecret(path, fresh);
            return fresh;
        });
    }

    /// <summary>Загружает LicenseRecord или создаёт пустой (новый EnrollIdem).</summary>
    public LicenseRecord LoadOrInitRecord()
    {
        var path = Path.Combine(_dir, LicenseFile);
        if (File.Exists(path))
        {
            // Only JsonException yields a fresh record; I/O errors propagate.
            try
            {
                var rec = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(path), J);
                if (rec != null && !string.IsNullOrEmpty(rec.EnrollIdem))
                    return rec;
            }
            catch (JsonException)
            {
                // повреждённый → новая запись
            }
        }

        // The new record is saved at once, so later loads keep the same EnrollIdem.
        var fresh = new LicenseRecord(EnrollIdem: RequestSigner.NewToken(), Jws: null, Jti: null, Seq: 0, LastCheckinUtc: 0);
        SaveRecord(fresh);
        return fresh;
    }

    public void SaveRecord(LicenseRecord rec)
        => AtomicWrite(Path.Combine(_dir, LicenseFile),
                       Encoding.UTF8.GetBytes(JsonSerializer.Serialize(rec, J)),
                       secret: false);

    /// <summary>
    /// Метка времени: при наличии аутентифицированного серверного времени берётся оно, иначе —
    /// максимум из прежней метки и кандидата; результат ограничен диапазоном [1, 9999-12-31T23:59:59Z].
    /// Метка с HMAC на state key пишется в две копии (clock.wm и clock.wm.bak); если обе копии
    /// уже содержат то же значение, запись пропускается.
    /// </summary>
    internal long ObserveClock(long candidate, long? authenticatedServerTime, byte[] stateKey)
        => WithLock(() =>
        {
            // Both copies are read so that one missing or damaged file does not lose the mark. The
            // highest Seq wins, then the highest Unix.
            ClockMark?[] marks = [ReadClockMark("clock.wm"), ReadClockMark("clock.wm.bak")];
            var previous = marks.Where(m => m is not null)
                                .OrderByDescending(m => m!.Seq).ThenByDescending(m => m!.Unix).FirstOrDefault();
            // Without server time the mark never moves back: previous 1700000100 and candidate
            // 1700000000 give 1700000100. Authenticated server time overrides it, even when
            // earlier.
            long unix = authenticatedServerTime ?? Math.Max(previous?.Unix ?? 0, candidate);
            // Zero or negative values become 1.
            unix = Math.Clamp(unix, 1, 253402300799L); // 9999-12-31T23:59:59Z
            // The write is skipped only if both copies exist, carry the winning Seq and already
            // hold unix. Otherwise both are rewritten with Seq + 1.
            if (marks.All(m => m is not null && m.Seq == previous!.Seq && m.Unix == unix)) return unix;

            // Throws OverflowException at long.MaxValue instead of wrapping to a negative Seq.
            var seq = checked((previous?.Seq ?? 0L) + 1);
            var next = JsonSerializer.SerializeToUtf8Bytes(new ClockMark(
                seq, unix,
                Base64Url.Encode(ClockMac(seq, unix, stateKey))));
            WriteSecret(Path.Combine(_dir, "clock.wm"), next);
            WriteSecret(Path.Combine(_dir, "clock.wm.bak"), next);
            return unix;
        });
    /// <summary>
    /// The MAC input is invariant text; seq 5 and unix 1700000000 give "clock/v1|5|1700000000".
    /// Changing this format invalidates every stored mark.
    /// </summary>
    private static byte[] ClockMac(long seq, long unix, byte[] key)
        => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(FormattableString.Invariant(
            $"clock/v1|{seq}|{unix}")));

    // секреты пишутся зашифрованными через _protector.
    private void WriteSecret(string path, byte[] plaintext)
        => AtomicWrite(path, _protector.Protect(plaintext), secret: true);

    private static void AtomicWrite(string path, byte[] bytes, bool secret)
    {
        // A unique temp name lets concurrent writes avoid colliding; CreateNew fails rather than
        // reuse an existing file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Setting 0600 at creation leaves no moment when the secret file is readable by
            // others. On Windows the default ACLs apply.
            if (secret && !OperatingSystem.IsWindows())
            {
                // Права 0600 задаются сразу при создании временного файла.
                var options = new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                };
                using var fs = new FileStream(tmp, options);
                fs.Write(bytes);
                // Data reaches the disk before the rename, so a crash cannot leave the target
                // pointing at unflushed content.
                fs.Flush(true);
            }
            else
            {
                using var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                fs.Write(bytes);
                fs.Flush(true);
            }
            // Readers see either the old file or the new one, never a partial write.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone; this only cleans up after failures.
            if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { /* best effort */ } }
        }
    }

    private sealed record ClockMark(long Seq, long Unix, string Mac);
}
