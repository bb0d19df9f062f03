/*
 * Runs a scripted check of a transceiver programmer and the module in it, writing each result both
 * to the console and to a Markdown report. RunAsync opens the device and settles the module kind
 * from the device's presence probe and byte A0[0]. It then reads the main maps several times and
 * in different block sizes, comparing each read with the first one while skipping address ranges
 * that may change between reads. Optional steps write a 32-byte area or rewrite the whole A0h map;
 * each saves a backup to a temp file first and restores it in a finally block. Report counts
 * warnings and failures, and Finish turns them into exit code 0 or 3.
 */
using System.Globalization;
using System.Text;
using CyroTo.Core;
using CyroTo.Core.Hal;

namespace CyroTo.Server.Cli;

/// <summary>
/// Последовательная проверка устройства по docs/DEVICE-TESTING.md. Все общие операции
/// драйвера в одном сеансе: подключение, тип модуля, чтение основных карт разными длинами,
/// запись с бэкапом и обязательным восстановлением. Для записи в EEPROM — --erase
/// (перезапись всей карты с бэкапом на диске и восстановлением; на боевом модуле провал
/// в восстановлении опасен). Отчёт печатается в консоль и, по --report, в файл.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Sections are numbered in report order, and every early exit goes through Finish so the
    /// summary and report file are always produced. The device is opened before the try block, so
    /// the finally that closes it covers only the work done after a successful open.
    /// </summary>
    public static async Task<int> RunAsync(DeviceManager devices, string id, bool write,
        string? reportPath, int rounds, bool erase = false)
    {
        var r = new Report();
        // Limits the number of repeated reads per page; for example 0 becomes 1 and 50 becomes 20.
        rounds = Math.Clamp(rounds, 1, 20);
        r.Raw("# Проверка программатора: " + id);
        r.Raw("");
        // Raw lines go only into the Markdown report, not to the console.
        r.Raw($"Дата: {DateTime.Now:yyyy-MM-dd HH:mm}, драйвер {AppVersion.Current}, методика docs/DEVICE-TESTING.md.");

        r.Title("1. Устройство");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var info = await devices.OpenAsync(id);
        var p = devices.RequireActive();
        r.Ok($"Подключено за {sw.ElapsedMilliseconds} мс: {info.Model} ({info.Transport}), id {info.Id}");
        var caps = p.Capabilities;
        r.Line($"Доступ: {caps.Protocol}, транзакция до {caps.MaxTransferBytes} Б, клетка: {(caps.HasPowerControl ? "да" : "нет")}, " +
               $"проба присутствия: {(p.Presence is null ? "нет" : "да")}");

        try
        {
            r.Title("2. Тип модуля");
            // Stays Unknown when the device has no presence probe, the probe gives no answer, or
            // it sees a module but not its kind; the identifier byte then decides.
            TransceiverKind byDevice = TransceiverKind.Unknown;
            if (p.Presence is { } presence)
            {
                var pr = await presence.ReadPresenceAsync();
                if (pr is null) r.Warn("Проба присутствия устройства не ответила");
                else
                {
                    if (!pr.Present)
                    {
                        r.Fail("Устройство сообщает: модуля нет — вставьте модуль и повторите");
                        // Finish runs before the finally block closes the device, so the report is
                        // written while the session is still open.
                        return Finish(r, reportPath);
                    }
                    byDevice = pr.Kind;
                    r.Ok(byDevice != TransceiverKind.Unknown
                        ? $"Устройство определило тип порта: {byDevice}"
                        : "Устройство видит модуль, тип порта не сообщает — тип определяется по A0[0]");
                }
            }
            else r.Line("Устройство не умеет определять тип порта — тип определяется по A0[0]");

            byte ident;
            try
            {
                sw.Restart();
                // A single one-byte read acts as the module-present test; a HardwareException here
                // ends the run, since later reads would fail the same way.
                var a0 = await p.ReadAsync("A0", 0, 0, 1);
                ident = a0[0];
                r.Ok($"A0[0] = 0x{ident:X2} ({Sff8024.Classify(ident)}), {sw.ElapsedMilliseconds} мс");
            }
            catch (HardwareException ex)
            {
                r.Fail("A0[0] не читается: " + ex.Message + " — модуль не вставлен или не отвечает");
                return Finish(r, reportPath);
            }

            var byIdent = Sff8024.Classify(ident);
            // Paged kinds share one family, so a device reporting Qsfp28 and an identifier reading
            // Qsfp do not warn; other kinds must match exactly, so Sfp against SfpPlus does warn.
            if (byDevice != TransceiverKind.Unknown && byIdent != TransceiverKind.Unknown
                && Family(byDevice) != Family(byIdent))
                r.Warn($"Тип порта устройства ({byDevice}) и A0[0] ({byIdent}) расходятся");
            // The device's own answer takes priority over the identifier byte.
            var kind = byDevice != TransceiverKind.Unknown ? byDevice : byIdent;
            if (kind == TransceiverKind.Unknown)
            {
                r.Warn($"Неизвестный идентификатор A0[0] = 0x{ident:X2}: проверка как у EEPROM с картой A0h (SFF-8472)");
                // Unknown identifiers fall back to the unpaged layout, with A0h and A2h maps.
                kind = TransceiverKind.Sfp;
            }
            var paged = IsPaged(kind);
            // Производитель, PN и SN: SFF-8472 A0h, SFF-8636 страница 00h, CMIS страница 00h.
            var identityAt = !paged ? (Vendor: 20, Part: 40, Serial: 68)
                : kind is TransceiverKind.QsfpDd or TransceiverKind.Osfp or TransceiverKind.SfpDd ? (Vendor: 129, Part: 148, Serial: 166)
                : (Vendor: 148, Part: 168, Serial: 196);

            // Programmers that implement IModuleTypeAware are told the slot name before any of the
            // map reads below.
            if (p is IModuleTypeAware aware) aware.SetModuleType(SlotName(kind));
            r.Line($"Тип модуля: {SlotName(kind)} ({(paged ? "страничная карта A0h, SFF-8636/CMIS" : "A0h + A2h, SFF-8472")})");

            r.Title("3. Чтение основных страниц");
            // Volatile is an inclusive address range left out of comparisons between reads; for a
            // paged module it covers bytes 2–127 of the lower half, and for A2h it covers 96–127.
            var pages = new List<(string Region, int Page, int Offset, int Len, string Name, (int First, int Last)? Volatile)>
            {
                ("A0", 0, 0, 256, paged ? "A0h, нижняя + страница 00h" : "A0h",
                    paged ? (2, 127) : null),
            };
            // The paged threshold page is read at offset 128 because only the upper half is
            // page-specific; its dump is stored under the key "A0/3".
            if (paged) pages.Add(("A0", 3, 128, 128, "A0h, страница 03h (пороги)", null));
            else pages.Add(("A2", 0, 0, 256, "A2h (DDM)", (96, 127)));

            var dumps = new Dictionary<string, byte[]>();
            foreach (var pg in pages)
            {
                byte[]? first = null;
                int diffs = 0;
                var times = new List<long>();
                try
                {
                    for (int i = 0; i < rounds; i++)
                    {
                        sw.Restart();
                        var d = await p.ReadAsync(pg.Region, pg.Page, pg.Offset, pg.Len);
                        times.Add(sw.ElapsedMilliseconds);
                        // The first read is the reference; each later round adds its byte
                        // differences to diffs.
                        if (first is null) first = d;
                        else diffs += CountDiffs(first, d, pg.Offset, pg.Volatile);
                    }
                }
                catch (HardwareException ex)
                {
                    // A missing A2h or non-zero page only warns, because some modules lack those
                    // areas; an unreadable A0h page 0 counts as a failure. The dump is then
                    // skipped, which also skips that bank in section 4.
                    if (pg.Region == "A2" || pg.Page != 0)
                        r.Warn($"{pg.Name}: не читается ({ex.Message}) — у модуля может не быть этой области");
                    else r.Fail($"{pg.Name}: не читается ({ex.Message})");
                    continue;
                }
                dumps[pg.Region + "/" + pg.Page] = first!;
                var timing = $"{rounds}× по {pg.Len} Б, {times.Min()}–{times.Max()} мс";
                if (diffs == 0) r.Ok($"{pg.Name}: {timing}, повторы совпадают{(pg.Volatile is null ? "" : $" (изменчивые {pg.Volatile.Value.First}–{pg.Volatile.Value.Last} не сравниваются)")}");
                else r.Fail($"{pg.Name}: {timing}, расхождений между повторами: {diffs} Б");
                if (pg.Region == "A0" && pg.Page == 0)
                    r.Line($"Модуль: {Ascii(first!, identityAt.Vendor, 16)} {Ascii(first!, identityAt.Part, 16)} SN {Ascii(first!, identityAt.Serial, 16)}");
            }
            // Cross-checks the single-byte read of A0[0] against the first byte of the full
            // 256-byte dump.
            if (dumps.TryGetValue("A0/0", out var a0ref) && a0ref[0] != ident)
                r.Fail($"A0[0] в полном чтении (0x{a0ref[0]:X2}) не совпадает с одиночным (0x{ident:X2})");

            r.Title("4. Чтение блоками 128 и 256 байт");
            // Paged modules have no A2h bank, so only A0h is block-tested.
            var banks = paged ? new[] { "A0" } : new[] { "A0", "A2" };
            foreach (var bank in banks)
            {
                if (!dumps.TryGetValue(bank + "/0", out var full)) continue;
                try
                {
                    sw.Restart();
                    var lo = await p.ReadAsync(bank, 0, 0, 128);
                    var tLo = sw.ElapsedMilliseconds;
                    sw.Restart();
                    var hi = await p.ReadAsync(bank, 0, 128, 128);
                    var tHi = sw.ElapsedMilliseconds;
                    sw.Restart();
                    var big = await p.ReadAsync(bank, 0, 0, 256);
                    var t256 = sw.ElapsedMilliseconds;
                    // Reuses the volatile range from the section 3 table so both comparisons skip
                    // the same addresses.
                    var volatileRange = pages.First(x => x.Region == bank && x.Page == 0).Volatile;
                    // Two checks run here: the two 128-byte halves joined against one 256-byte
                    // read, and that 256-byte read against the section 3 dump.
                    var joined = CountDiffs(lo.Concat(hi).ToArray(), big, 0, volatileRange);
                    var diffs256 = CountDiffs(full, big, 0, volatileRange);
                    var rateLine = $"128 Б: {tLo} + {tHi} мс, 256 Б: {t256} мс ({Rate(256, t256)})";
                    if (joined == 0 && diffs256 == 0)
                        r.Ok($"{bank}h: {rateLine}; 2×128 = 256 = чтение раздела 3");
                    else r.Fail($"{bank}h: {rateLine}; расхождения: 2×128 vs 256 — {joined} Б, 256 vs раздел 3 — {diffs256} Б");
                }
                catch (HardwareException ex)
                {
                    r.Fail($"{bank}h: блочное чтение не прошло: {ex.Message}");
                }
            }
            // For example, a 32-byte transaction limit gives 8 exchanges for a 256-byte block.
            r.Line($"Транзакция на шине: до {caps.MaxTransferBytes} Б — блок 256 Б = {Math.Ceiling(256.0 / caps.MaxTransferBytes)} обменов");
            // прогон A0h 0–255 блоками по 1/8/16/32/64/128/256 Б
            if (dumps.TryGetValue("A0/0", out var a0ref2))
            {
                var volatileA0 = pages[0].Volatile;
                var row = new List<string>();
                foreach (var len in new[] { 1, 8, 16, 32, 64, 128, 256 })
                {
                    try
                    {
                        sw.Restart();
                        var got = new byte[256];
                        // Each length divides 256, so every pass reads whole chunks; Math.Min only
                        // guards the final chunk if other lengths are ever added.
                        for (int off = 0; off < 256; off += len)
                        {
                            var part = await p.ReadAsync("A0", 0, off, Math.Min(len, 256 - off));
                            part.CopyTo(got, off);
                        }
                        var ms = sw.ElapsedMilliseconds;
                        var diffs = CountDiffs(a0ref2, got, 0, volatileA0);
                        row.Add($"{len} Б — {ms} мс" + (diffs == 0 ? "" : $", расхождений {diffs}"));
                        // A failing length is reported, and the loop still goes on to the larger
                        // sizes.
                        if (diffs != 0) r.Fail($"A0h блоками по {len} Б: расхождений с эталоном {diffs} Б");
                    }
                    catch (HardwareException ex) { r.Fail($"A0h блоками по {len} Б: {ex.Message}"); }
                }
                r.Line("Вся карта A0h блоками: " + string.Join("; ", row));
            }

            r.Title("5. Запись в основную страницу и интервалы");
            if (!write) r.Line("Пропущено: запись выполняется только с ключом --write (обратимая, исходные байты восстанавливаются)");
            else await WriteTestAsync(p, r, paged, reportPath);
            r.Title("6. Стирание и запись всей карты (кит)");
            if (!erase) r.Line("Пропущено: только с ключом --erase и только на ките с EEPROM — карта A0h перезаписывается целиком (с бэкапом и восстановлением)");
            else if (paged) r.Warn("Пропущено: у страничного модуля (QSFP/CMIS) нижняя половина A0h — регистры управления, стирать её нельзя");
            else await EraseTestAsync(p, r);
        }
        finally
        {
            await devices.CloseAsync();
        }
        return Finish(r, reportPath);
    }

    /// <summary>
    /// Writes inverted data into a 32-byte vendor area, reads it back, then restores the original.
    /// A restore is attempted on every exit path, including the write-protected early return.
    /// </summary>
    private static async Task WriteTestAsync(ITransceiverProgrammer p, Report r, bool paged, string? reportPath)
    {
        // область записи — vendor specific, 32 байта
        int offset = paged ? 224 : 96;                      // страница 00h 224–255 / A0h 96–127
        string area = paged ? "A0h страница 00h, 224–255 (vendor specific)" : "A0h 96–127 (vendor specific)";
        r.Line("Область: " + area);
        // The original bytes are read before anything is written; an exception here leaves the
        // module untouched.
        var backup = await p.ReadAsync("A0", 0, offset, 32);
        // бэкап — на диск, чтобы восстановить и вручную при провале
        var backupFile = Path.Combine(Path.GetTempPath(), $"cyroto-selftest-backup-{DateTime.Now:yyyyMMdd-HHmmss}.hex");
        // The file is written before the first write to the module, so a copy exists even if the
        // process dies mid-test. Its name has one-second resolution.
        await File.WriteAllTextAsync(backupFile, $"A0 page0 offset {offset}: {Convert.ToHexString(backup)}\n");
        r.Line("Бэкап области: " + backupFile);
        // Complementing each byte guarantees every written byte differs from the original; for
        // example 0x00 becomes 0xFF, so an ignored write cannot look like a success.
        var pattern = backup.Select(b => (byte)~b).ToArray();

        var sw = new System.Diagnostics.Stopwatch();
        bool restored = false;
        try
        {
            // запись по 8 Б
            var chunkTimes = new List<double>();
            for (int pos = 0; pos < 32; pos += 8)
            {
                sw.Restart();
                // Four 8-byte writes at offsets +0, +8, +16 and +24, each timed on its own.
                await p.WriteAsync("A0", 0, offset + pos, pattern.AsSpan(pos, 8).ToArray());
                chunkTimes.Add(sw.Elapsed.TotalMilliseconds);
            }
            sw.Restart();
            var readBack = await p.ReadAsync("A0", 0, offset, 32);
            var tReadNow = sw.ElapsedMilliseconds;
            r.Line($"Запись 4×8 Б: {Ms(chunkTimes.Min())}–{Ms(chunkTimes.Max())} мс на страницу, в среднем {Ms(chunkTimes.Average())} мс; " +
                   $"чтение сразу после записи: {tReadNow} мс");
            if (readBack.SequenceEqual(pattern)) r.Ok("Записанное прочитано без паузы — интервала записи достаточно");
            else
            {
                if (readBack.SequenceEqual(backup))
                { r.Warn("Запись не принята: область не изменилась — модуль защищён от записи (пароль/WP), это не ошибка устройства"); return; }
                // On a mismatch the test still goes on to restore the original bytes.
                r.Fail($"Чтение после записи не совпадает с записанным: {CountDiffs(pattern, readBack, 0, null)} Б из 32");
            }
            sw.Restart();
            await p.WriteAsync("A0", 0, offset, backup);
            var tWhole = sw.Elapsed.TotalMilliseconds;
            var verify = await p.ReadAsync("A0", 0, offset, 32);
            restored = verify.SequenceEqual(backup);
            // The restore doubles as the timing test for a single 32-byte write call.
            r.Line($"Запись 32 Б одним вызовом (восстановление): {Ms(tWhole)} мс ({Rate(32, (long)tWhole)})");
            if (restored) r.Ok("Исходные байты восстановлены и сверены");
        }
        finally
        {
            // Runs after any exception or the early return. It makes one more write and verify,
            // ignores HardwareException so the outcome is reported either way, and points to the
            // backup file if the bytes could not be restored.
            if (!restored)
            {
                try
                {
                    await p.WriteAsync("A0", 0, offset, backup);
                    var v = await p.ReadAsync("A0", 0, offset, 32);
                    restored = v.SequenceEqual(backup);
                }
                catch (HardwareException) { }
                if (restored) r.Ok("Исходные байты восстановлены повторной записью");
                else r.Fail("НЕ удалось восстановить исходные байты — бэкап: " + backupFile);
            }
        }
    }

    /// <summary>
    /// Rewrites all 256 bytes of A0h: an erase to 0xFF, then a test pattern, then the original
    /// image. Each step is verified by reading back in 16-byte blocks, a different access path from
    /// the single 256-byte write.
    /// </summary>
    private static async Task EraseTestAsync(ITransceiverProgrammer p, Report r)
    {
        var backup = await p.ReadAsync("A0", 0, 0, 256);
        var backupFile = Path.Combine(Path.GetTempPath(), $"cyroto-selftest-erase-backup-{DateTime.Now:yyyyMMdd-HHmmss}.hex");
        await File.WriteAllTextAsync(backupFile, Convert.ToHexString(backup) + Environment.NewLine);
        r.Line("Бэкап A0h 0–255: " + backupFile);
        var sw = new System.Diagnostics.Stopwatch();
        bool restored = false;
        // Shares the stopwatch with the enclosing method, and returns true only when all 256 bytes
        // read back as written.
        async Task<bool> WriteAndVerifyImage(string title, byte[] image)
        {
            sw.Restart();
            await p.WriteAsync("A0", 0, 0, image);
            var tw = sw.ElapsedMilliseconds;
            sw.Restart();
            var back = new byte[256];
            for (int off = 0; off < 256; off += 16)
            {
                var part = await p.ReadAsync("A0", 0, off, 16);
                part.CopyTo(back, off);
            }
            var tr = sw.ElapsedMilliseconds;
            var diffs = CountDiffs(image, back, 0, null);
            if (diffs == 0) r.Ok($"{title}: запись 256 Б {tw} мс ({Rate(256, tw)}), сверка блоками по 16 Б {tr} мс");
            else r.Fail($"{title}: расхождений после записи {diffs} Б из 256");
            return diffs == 0;
        }
        try
        {
            // The pattern write runs only if the erase verified; the original image is written
            // back in every case.
            if (await WriteAndVerifyImage("Стирание (0xFF)", Enumerable.Repeat((byte)0xFF, 256).ToArray()))
                await WriteAndVerifyImage("Запись образа", Enumerable.Range(0, 256).Select(i => (byte)(i ^ 0x5A)).ToArray());
            restored = await WriteAndVerifyImage("", backup);
        }
        finally
        {
            // Same fallback as in the write test: one extra full write and verify, with
            // HardwareException ignored so the result is always reported.
            if (!restored)
            {
                try
                {
                    await p.WriteAsync("A0", 0, 0, backup);
                    var v = await p.ReadAsync("A0", 0, 0, 256);
                    restored = v.SequenceEqual(backup);
                }
                catch (HardwareException) { }
                if (restored) r.Ok("Исходное содержимое восстановлено повторной записью");
                else r.Fail("НЕ удалось восстановить содержимое — бэкап: " + backupFile);
            }
        }
    }

    /// <summary>
    /// Warnings never change the exit code; any failure gives 3. The report file is written as
    /// UTF-8 without a byte-order mark.
    /// </summary>
    private static int Finish(Report r, string? reportPath)
    {
        r.Title("Итог");
        r.Line(r.Failures == 0
            ? "Методика пройдена" + (r.Warnings > 0 ? $", предупреждений: {r.Warnings}" : "")
            : $"Ошибок: {r.Failures}, предупреждений: {r.Warnings}");
        if (reportPath is not null)
        {
            File.WriteAllText(reportPath, r.ToString(), new UTF8Encoding(false));
            Console.WriteLine("Отчёт: " + reportPath);
        }
        return r.Failures == 0 ? 0 : 3;
    }

    /// <summary>
    /// Counts differing bytes over the shorter array, skipping positions whose address falls in the
    /// volatile range, then adds the length difference. For example, with lengths 256 and 250,
    /// baseOffset 0 and range 96–127, 250 positions are scanned minus the 32 skipped ones, and 6 is
    /// added.
    /// </summary>
    private static int CountDiffs(byte[] a, byte[] b, int baseOffset, (int First, int Last)? volatileRange)
    {
        int diffs = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            int addr = baseOffset + i;
            // baseOffset turns an array index into a map address, so ranges are given in map
            // addresses, not buffer indexes.
            if (volatileRange is { } v && addr >= v.First && addr <= v.Last) continue;
            if (a[i] != b[i]) diffs++;
        }
        return diffs + Math.Abs(a.Length - b.Length);
    }

    /// <summary>
    /// Kinds with a paged A0h map and no separate A2h bank.
    /// </summary>
    private static bool IsPaged(TransceiverKind k) =>
        k is TransceiverKind.Qsfp or TransceiverKind.Qsfp28 or TransceiverKind.Qsfp56
           or TransceiverKind.QsfpDd or TransceiverKind.Osfp
           or TransceiverKind.SfpDd;

    private static string Family(TransceiverKind k) => IsPaged(k) ? "paged" : k.ToString();

    /// <summary>
    /// Unlisted kinds, Unknown included, are handled as SFP.
    /// </summary>
    private static string SlotName(TransceiverKind k) => k switch
    {
        TransceiverKind.Gbic => "GBIC",
        TransceiverKind.Sfp or TransceiverKind.SfpPlus => "SFP",
        TransceiverKind.Xfp => "XFP",
        TransceiverKind.Qsfp or TransceiverKind.Qsfp28 or TransceiverKind.Qsfp56 => "QSFP",
        TransceiverKind.QsfpDd => "QSFP-DD",
        TransceiverKind.Osfp => "OSFP",
        TransceiverKind.SfpDd => "SFP-DD",
        _ => "SFP",
    };

    /// <summary>
    /// Returns an empty string when the field would run past the buffer, for example a paged
    /// identity field in a short dump.
    /// </summary>
    private static string Ascii(byte[] d, int off, int len) =>
        off + len <= d.Length ? Encoding.ASCII.GetString(d, off, len).Trim() : "";

    private static string Ms(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 256 bytes in 40 ms gives 6400 B/s; a 0 ms timing prints a dash instead of
    /// dividing by zero.
    /// </summary>
    private static string Rate(int bytes, long ms) => ms <= 0 ? "—" : $"{bytes * 1000.0 / ms:0} Б/с";

    /// <summary>
    /// Mirrors each line to the console and to a Markdown buffer, and counts Fail and Warn calls
    /// for Finish.
    /// </summary>
    private sealed class Report
    {
        private readonly StringBuilder _md = new();
        public int Failures, Warnings;

        public void Title(string text) { Console.WriteLine(); Console.WriteLine("== " + text + " =="); _md.AppendLine().AppendLine($"## {text}").AppendLine(); }
        /// <summary>
        /// Non-empty lines become Markdown list items; empty lines stay blank.
        /// </summary>
        public void Line(string text) { Console.WriteLine(text); _md.AppendLine(text.Length == 0 ? "" : "- " + text); }
        public void Ok(string text) => Line("OK   " + text);
        public void Warn(string text) { Warnings++; Line("WARN " + text); }
        public void Fail(string text) { Failures++; Line("FAIL " + text); }
        public void Raw(string markdown) => _md.AppendLine(markdown);
        public override string ToString() => _md.ToString();
    }
}
