using System.Text.Json;

namespace CyroTo.Core.Licensing;

public sealed partial class LocalLicenseStorage
{
    /// <summary>Метка времени, записанная ObserveClock; нет файла или он нечитаем — null.</summary>
    private ClockMark? ReadClockMark(string fileName)
    {
        try
        {
            var path = Path.Combine(_dir, fileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ClockMark>(_protector.Unprotect(File.ReadAllBytes(path)))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
