/*
 * Shows one Avalonia window with everything about the license, and rebuilds its whole body from
 * the server host's license state and described document each time Render runs. Render runs on
 * construction, on every language change, after each user action, and every five seconds from a
 * timer. The timer path skips the rebuild unless a signature of state, document, running and
 * licensing flags and HWID has changed. Two async flows, a manual license check and
 * device-to-account linking for a trial, keep their progress in fields that Render reads: they set
 * fields, render, await, store the outcome and render again. The footer button and result line are
 * created once and only updated, while the scrollable body is replaced wholesale. Closing stops
 * the timer, drops the language handler and cancels a pending link.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CyroTo.Core.Licensing;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// «Лицензия» — одно окно со всей лицензией: как она получена, кем выдана,
/// на что играет и сколько действует; полная выгрузка лицензии-документа;
/// идентификатор устройства (HWID) и принудительная проверка. Всё считается
/// из того, что уже знает трей: состояние сервера и документ, который он хранит
/// </summary>
public sealed class LicenseWindow : Window
{
    /// <summary>
    /// Source of the license state, the document description, the HWID, on-demand license requests
    /// and the account linker; every Render reads it afresh.
    /// </summary>
    private readonly ServerHost _server;

    // Лицензия пересоздаётся (продление, смена тарифа), пока окно открыто:
    // без обновления показывала бы устаревшее. Раз в несколько секунд по
    // сводке состояния решаем, нужна ли перерисовка
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Lives as long as the window: Footer styles it and attaches Click once, and Render only
    /// toggles IsEnabled and swaps Content, so no duplicate handlers pile up.
    /// </summary>
    private readonly Button _check = new();
    /// <summary>
    /// The text is recomputed from _checkKey and _checkError on each Render, so a language switch
    /// retranslates the last result; Footer overrides this margin.
    /// </summary>
    private readonly TextBlock _checkResult = new()
    {
        FontSize = 12.5,
        Foreground = Palette.TextMuted,
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 16, 0)
    };
    /// <summary>
    /// True while CheckAsync awaits the server; it blocks re-entry, disables the button and
    /// switches its label.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// Holds the body; each Render assigns a new panel, so controls and handlers from the previous
    /// pass are simply dropped.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// True for two seconds after a copy, swapping the copy icon and tooltip to the confirmation.
    /// </summary>
    private bool _hwidCopied;

    // Результат последней проверки — ключ через Loc, чтобы сменить язык на лету
    private string? _checkKey;
    /// <summary>
    /// Exception message formatted into _checkKey through Loc.F; null means the key is shown as
    /// plain text.
    /// </summary>
    private string? _checkError;

    // Что показано последним — лишний вызов ничего не перерисовывает
    private string? _shown;

    // Привязка устройства к аккаунту: вход по коду с сайта. Своя отмена, а не
    // _checking: её отмена не должна цеплять «Проверить»
    private CancellationTokenSource? _linkCts;
    /// <summary>
    /// Set from when the linker hands over the code until LinkForTrialAsync ends; while set,
    /// TrialOffer shows the code instead of the button.
    /// </summary>
    private DeviceLinkPrompt? _linkPrompt;
    /// <summary>
    /// Localization key of the last link outcome; null hides the result line, and a new attempt
    /// clears it.
    /// </summary>
    private string? _linkKey;
    /// <summary>
    /// Failure reason formatted into _linkKey, or null for outcomes shown as plain text.
    /// </summary>
    private string? _linkError;
    /// <summary>
    /// Chooses green for a good link outcome and amber for all others.
    /// </summary>
    private bool _linkOk;

    public LicenseWindow(ServerHost server)
    {
        _server = server;

        // Bound through Loc rather than assigned, so the title follows language changes.
        Loc.Bind(this, TitleProperty, "info.license");
        Icon = App.LoadIcon();
        Width = 720;
        Height = 760;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);

        // The star row gives the scroll area all spare height, so the auto-sized footer stays
        // pinned at the bottom.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        var scroll = new ScrollViewer { Content = _body };
        var footer = Footer();
        Grid.SetRow(footer, 1);
        root.Children.Add(scroll);
        root.Children.Add(footer);
        Content = root;

        // Renders before the window opens so the first frame has content; this also fills _shown,
        // so the first timer tick rebuilds nothing unless something changed.
        Render();

        // Uses the parameterless overload, which always rebuilds, because the language is not part
        // of the change signature.
        Loc.Changed += Render;
        _refresh.Tick += (_, _) => Render(onlyIfChanged: true);
        // The timer starts only once the window is open and stops in Closed.
        Opened += (_, _) => _refresh.Start();
        Closed += (_, _) =>
        {
            _refresh.Stop();
            // Without unsubscribing, every later language change would keep rebuilding the closed
            // window.
            Loc.Changed -= Render;
            // Окно ушло — показывать в нём и дальше нечего
            _linkCts?.Cancel();
        };
    }

    // ---------- Строится целиком ----------

    private void Render() => Render(onlyIfChanged: false);

    /// <summary>
    /// The window-local fields (_checking, _linkPrompt, _hwidCopied and so on) are not part of the
    /// signature, so the timer path never picks them up; the action paths call Render()
    /// unconditionally instead.
    /// </summary>
    private void Render(bool onlyIfChanged)
    {
        var state = _server.License;
        var details = _server.DescribeLicense();

        // State is interpolated through its ToString, so whatever that text carries decides what
        // the timer notices; a new document id or sequence number, a server stop or start, or a
        // new HWID always does, e.g. "…|True|True|…" turning into "…|False|True|…" when the server
        // stops.
        var signature = $"{state}|{details?.Jti}|{details?.Seq}|" +
                        $"{_server.IsRunning}|{_server.LicensingActive}|{_server.Hwid}";
        if (onlyIfChanged && signature == _shown)
            return;
        _shown = signature;

        var stack = new StackPanel { Margin = new Thickness(28, 22, 28, 24), Spacing = 14 };
        // The header is always shown; the notes that follow explain why the license sections below
        // may be missing.
        stack.Children.Add(Header(state));

        // Причина, почему ленты лицензии снизу может не быть
        if (!_server.IsRunning)
            stack.Children.Add(Note(Loc.T("lic.note.stopped")));
        else if (!_server.LicensingActive)
            stack.Children.Add(Note(Loc.T("lic.note.inactive")));

        // With no license state yet, the body holds only the header and the document card.
        if (state is not null)
        {
            stack.Children.Add(Banner(state));
            stack.Children.Add(PlanCard(state, details));
            stack.Children.Add(FeaturesCard(state, details));
        }

        // Always added, because the HWID row is useful even without a document.
        stack.Children.Add(DocumentCard(details));

        _body.Content = stack;

        // Must be set before CheckContent runs, since that reads _check.IsEnabled to pick the icon
        // colour.
        _check.IsEnabled = !_checking && _server.IsRunning && _server.LicensingActive;
        _check.Content = CheckContent();
        // Empty until the first check; afterwards it holds the plain or formatted result.
        _checkResult.Text = _checkKey is null
            ? ""
            : _checkError is null ? Loc.T(_checkKey) : Loc.F(_checkKey, _checkError);
    }

    /// <summary>
    /// Two columns: the fixed badge and a stretching text column with the title and either the
    /// pending text or "tier · status".
    /// </summary>
    private static Control Header(LicenseState? state)
    {
        var badge = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(15),
            Background = Palette.Tint(Palette.Green, 38),
            Child = Icons.Create("license", 26, Palette.Solid(Palette.Green)),
            VerticalAlignment = VerticalAlignment.Center
        };

        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        text.Children.Add(new TextBlock
        {
            // Без destructive-цвета: цвет статуса несёт строка ниже
            Text = Loc.T("info.license"),
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text
        });
        // The subtitle takes its colour from StatusColor, or muted while the state is unknown.
        text.Children.Add(new TextBlock
        {
            Text = state is null ? Loc.T("lic.pending") : $"{TierText(state.Tier)} · {StatusText(state.StatusToken)}",
            FontSize = 13,
            Foreground = state is null ? Palette.TextMuted : Palette.Solid(StatusColor(state.StatusToken)),
            TextWrapping = TextWrapping.Wrap
        });

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(text, 1);
        grid.Children.Add(badge);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>
    /// Picks the text key "lic.about.&lt;token&gt;", e.g. "lic.about.grace", and falls back to the
    /// plain status text when Loc has no such key; only an active "start" tier gets the trial
    /// offer.
    /// </summary>
    private Control Banner(LicenseState state)
    {
        var token = state.StatusToken;
        // Активный стартовый тариф получает другой текст — с предложением пробного периода
        var start = token == "active" && state.Tier == "start";
        var about = start ? "lic.about.start" : $"lic.about.{token}";
        var color = StatusColor(token);

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = Loc.TryGet(about) ?? StatusText(token),
            FontSize = 13.5,
            LineHeight = 20,
            Foreground = Palette.Text,
            TextWrapping = TextWrapping.Wrap
        });
        if (start)
            content.Children.Add(TrialOffer());

        return new Border
        {
            Background = Palette.Tint(color, 26),
            BorderBrush = Palette.Tint(color, 85),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12),
            Child = content
        };
    }

    /// <summary>
    /// Предложение пробного периода: привязка устройства к аккаунту по коду с сайта
    /// </summary>
    private Control TrialOffer()
    {
        var stack = new StackPanel { Spacing = 8 };

        // While the linker has handed over a code, it shows the code, the waiting text and the
        // reopen/cancel buttons, and returns early.
        if (_linkPrompt is { } prompt)
        {
            stack.Children.Add(Muted(Loc.T("lic.link.code")));

            stack.Children.Add(new Border
            {
                Background = Palette.Surface,
                BorderBrush = Palette.Border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new SelectableTextBlock
                {
                    Text = prompt.UserCode,
                    FontFamily = Palette.Mono,
                    FontSize = 22,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Palette.Text,
                    FlowDirection = FlowDirection.LeftToRight
                }
            });

            stack.Children.Add(Muted(Loc.T("lic.link.wait")));

            stack.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    SmallButton("lic.link.reopen", "external", () => OpenLinkPage(prompt)),
                    // Cancel, не IsCancel: Esc здесь — закрыть окно
                    SmallButton("common.cancel", null, () => _linkCts?.Cancel())
                }
            });

            return stack;
        }

        // Between starting an attempt and receiving the code, the button reads as waiting and
        // stays disabled; it is also disabled when the server has no linker.
        var cta = new Button
        {
            Content = new TextBlock
            {
                Text = Loc.T(_linkCts is null ? "lic.trial.cta" : "lic.link.wait"),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            },
            Padding = new Thickness(18, 10),
            CornerRadius = new CornerRadius(10),
            FontSize = 13.5,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = _server.AccountLinker is not null && _linkCts is null
        };
        cta.Classes.Add("accent");
        // The accessible name stays the call to action even while the visible text says waiting.
        Loc.Bind(cta, AutomationProperties.NameProperty, "lic.trial.cta");
        // The tooltip explains the disabled button only when no linker exists.
        if (_server.AccountLinker is null)
            Loc.Bind(cta, ToolTip.TipProperty, "lic.check.unavailable");
        // A fresh button is built on each Render, so this handler lives only as long as that body.
        cta.Click += async (_, _) => await LinkForTrialAsync();

        stack.Children.Add(cta);

        // The outcome line survives re-renders until the next attempt clears _linkKey.
        if (_linkKey is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = _linkError is null ? Loc.T(_linkKey) : Loc.F(_linkKey, _linkError),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.Solid(_linkOk ? Palette.Green : Palette.Amber)
            });
        }

        return stack;
    }


    private static Control PlanCard(LicenseState state, LicenseDetails? d)
    {
        var rows = new List<Control>
        {
            Row("lic.row.tier", Value(TierText(state.Tier)), labelIsKey: true),
            Row("lic.row.status", Value(StatusText(state.StatusToken), Palette.Solid(StatusColor(state.StatusToken))), true)
        };

        // The term start is shown only when the document has one and the license has an end date;
        // perpetual licenses skip it.
        if (d?.TermFromUnix is { } from && state.UntilUnix is not null)
            rows.Add(Row("lic.row.from", Value(Loc.Date(Local(from))), true));

        // При отозванной запись приходит без даты (не о чем говорить); бессрочная —
        // без UntilUnix. Остальные готовы к истечению: просроченная дату тоже несёт —
        // срок закончился, и это стоит видеть
        if (state.StatusToken != "revoked")
        {
            if (state.UntilUnix is { } until)
            {
                // Days left compare local calendar dates at midnight: an end three days after
                // today gives 3, and an end today gives 0, which is still shown as zero days left.
                var untilLocal = Local(until).Date;
                var left = (untilLocal - DateTime.Today).Days;
                var tail = Loc.Date(untilLocal);
                // A negative count or an expired status leaves only the date, with no countdown.
                if (left >= 0 && state.StatusToken != "expired")
                    tail += " · " + Loc.Plural("lic.left", left);

                rows.Add(Row("lic.row.until", Value(tail), true));
                // The renewal mode is meaningful only for a dated license that has not expired.
                if (state.StatusToken != "expired")
                    rows.Add(Row("lic.row.renew", Value(Loc.T(state.AutoRenew ? "lic.renew.auto" : "lic.renew.manual")), true));
            }
            else
                rows.Add(Row("lic.row.until", Value(Loc.T("lic.perpetual")), true));
        }

        // When the email is non-empty, d cannot be null, which is what the null-forgiving
        // operators rely on; any kind other than "account" is shown as anonymous.
        var kind = state.Kind == "account"
            ? (string.IsNullOrEmpty(d?.AccountEmail) ? Loc.T("lic.account") : Loc.F("lic.kind.account", d!.AccountEmail!))
            : Loc.T("lic.kind.anon");
        rows.Add(Row("lic.row.kind", Value(kind), labelIsKey: true));
        // The server row turns amber when the state says the license server was not reachable.
        rows.Add(Row("lic.row.server", Value(Loc.T(state.Online ? "lic.server.online" : "lic.server.offline"),
            Palette.Solid(state.Online ? Palette.Green : Palette.Amber)), true));

        return Card("license", Palette.Green, "lic.sec.plan", rows.ToArray());
    }

    private static Control FeaturesCard(LicenseState state, LicenseDetails? d)
    {
        var groups = new List<Control>();

        // Срочный набор объединяет базовый и сроковый: сервер пишет сюда весь,
        // а базовый показывается выше, своей веткой — дубля быть не должно
        var baseOpts = d?.BaseOpts ?? Array.Empty<string>();
        // Keeps only term options missing from the base set: base {a} and term {a, b} show b under
        // the term heading.
        var term = (d?.TermOpts ?? Array.Empty<string>()).Where(o => !baseOpts.Contains(o)).ToList();
        // For an expired or revoked license, term options stay listed but greyed out under the
        // "off" heading.
        var live = state.StatusToken is not ("expired" or "revoked");

        // Base options are always drawn as enabled.
        if (baseOpts.Count > 0)
            groups.Add(Group(Loc.T("lic.feat.base"), Chips(baseOpts, Palette.Blue, true)));
        if (term.Count > 0)
            groups.Add(Group(Loc.T(live ? "lic.feat.term" : "lic.feat.termOff"), Chips(term, Palette.Green, live)));
        // A placeholder replaces both groups when neither has options.
        if (groups.Count == 0)
            groups.Add(Muted(Loc.T("lic.feat.none")));

        // Кто не на Pro со сроком — тому ссылка на тарифы
        if (state.Tier != "pro" || !state.HasTerm)
            groups.Add(UpgradeLink());

        return Card("check", Palette.Blue, "lic.sec.features", groups.ToArray());
    }

    private static Control UpgradeLink()
    {
        var label = new TextBlock
        {
            Text = Loc.T("lic.upgrade"),
            FontSize = 13.5,
            Foreground = Palette.Solid(Palette.Blue),
            TextDecorations = TextDecorations.Underline,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        var icon = Icons.Create("external", 14, Palette.Solid(Palette.Blue));
        icon.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { label, icon }
        };

        // Страница тарифов, не главная
        var url = Loc.SiteUrl("prices");
        // The negative left margin cancels the 6-pixel padding, so the link text lines up with the
        // card content.
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(6, 4),
            Margin = new Thickness(-6, 8, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("ghost");
        Loc.Bind(button, AutomationProperties.NameProperty, "lic.upgrade");
        ToolTip.SetTip(button, url);
        button.Click += (_, _) => App.OpenUrl(url);
        return button;
    }

    private Control DocumentCard(LicenseDetails? d)
    {
        var rows = new List<Control>();

        // Shows a dash when no HWID is known; copying is disabled in that case.
        var hwid = _server.Hwid ?? "—";
        var copy = new Button
        {
            Content = Icons.Create(_hwidCopied ? "check" : "copy", 15, Palette.TextMuted),
            Padding = new Thickness(6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, -4, 0, -4),
            IsEnabled = _server.Hwid is not null
        };
        copy.Classes.Add("ghost");
        Loc.Bind(copy, AutomationProperties.NameProperty, "hwid.copy");
        // The tooltip key follows _hwidCopied, so it reads as copied during the two-second window.
        Loc.Bind(copy, ToolTip.TipProperty, _hwidCopied ? "hwid.copied" : "hwid.copy");
        copy.Click += async (_, _) => await CopyHwidAsync();

        rows.Add(Row("info.hwid", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Value(hwid, mono: true), copy }
        }));

        // Without a document only the HWID row and a note remain.
        if (d is null)
            rows.Add(Muted(Loc.T("lic.nodoc")));
        else
        {
            rows.Add(Row("lic.row.id", Value(d.Jti, mono: true)));
            // Both timestamps are Unix seconds converted to local time before formatting.
            rows.Add(Row("lic.row.issued", Value(Loc.DateTimeText(Local(d.IssuedUnix)))));
            rows.Add(Row("lic.row.offline", Value(Loc.DateTimeText(Local(d.ValidOfflineUntilUnix)))));
        }

        return Card("hwid", Palette.Violet, "lic.sec.doc", rows.ToArray());
    }

    /// <summary>
    /// Привязка устройства к аккаунту ради пробного периода — одна попытка за раз
    /// </summary>
    private async Task LinkForTrialAsync()
    {
        // Returns if an attempt is already running or the server offers no linker.
        if (_linkCts is not null || _server.AccountLinker is not { } linker)
            return;

        var cts = new CancellationTokenSource();
        _linkCts = cts;
        _linkKey = null;
        _linkError = null;
        // Renders now so the button turns into the disabled waiting state before the network call.
        Render();

        try
        {
            // Код показывается и страница открывается в UI-потоке
            var result = await linker.LinkAsync(prompt =>
                Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _linkPrompt = prompt;
                    OpenLinkPage(prompt);
                    Render();
                }).GetTask(), cts.Token);

            // The code is no longer needed once the linker returns; the outcome replaces it.
            _linkPrompt = null;
            (_linkKey, _linkOk) = DescribeLink(result);
            // A failure with no reason still gets "?", so the formatted message has something to
            // fill in.
            _linkError = result.Status == AccountLinkStatus.Failed ? result.Reason ?? "?" : null;

            // Привязка обновила лицензию — запрашиваем её сразу; сбой запроса привязку не отменяет
            if (result.Status == AccountLinkStatus.Ok)
            {
                // Any error here is swallowed, so the link outcome already stored stays on screen.
                try { await _server.RequestLicenseAsync(); }
                catch { /* итог привязки остаётся на экране */ }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows no outcome line; _linkError is still null from the start of the
            // attempt.
            _linkKey = null;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failure line carrying its message.
            _linkKey = "lic.link.failed";
            _linkOk = false;
            _linkError = ex.Message;
        }
        finally
        {
            _linkPrompt = null;
            // The field is cleared before Dispose, so the cancel button and Closed, which call
            // _linkCts?.Cancel(), never reach a disposed source.
            _linkCts = null;
            cts.Dispose();

            // Окно закрыто — дорисовывать нечего
            if (IsVisible)
                Render();
        }
    }

    /// <summary>
    /// Prefers the complete verification address with the code embedded, and falls back to the
    /// plain one when that is empty.
    /// </summary>
    private static void OpenLinkPage(DeviceLinkPrompt prompt) =>
        // Полный адрес с вшитым кодом: с ним открытие — одно нажатие
        App.OpenUrl(string.IsNullOrEmpty(prompt.VerificationUriComplete)
            ? prompt.VerificationUri
            : prompt.VerificationUriComplete);

    /// <summary>
    /// Arms are tried in order: an Ok result with Plan "trial" reports the trial even if
    /// VerifyEmail is also set, and trial hints only matter when neither of the first two matched;
    /// Unreachable reuses the check's offline text.
    /// </summary>
    private static (string Key, bool Ok) DescribeLink(AccountLinkResult r) => r.Status switch
    {
        AccountLinkStatus.Ok when r.Plan == "trial" => ("lic.link.trial", true),
        AccountLinkStatus.Ok when r.VerifyEmail => ("lic.link.verify", true),
        AccountLinkStatus.Ok when r.TrialHint == "machine_used" => ("lic.link.machineUsed", false),
        AccountLinkStatus.Ok when r.TrialHint == "already_used" => ("lic.link.accountUsed", false),
        AccountLinkStatus.Ok => ("lic.link.linked", true),
        AccountLinkStatus.Denied => ("lic.link.denied", false),
        AccountLinkStatus.Expired => ("lic.link.expired", false),
        AccountLinkStatus.Unreachable => ("lic.check.offline", false),
        _ => ("lic.link.failed", false)
    };

    /// <summary>
    /// Небольшая кнопка с необязательной иконкой и подписью — для действий под кодом
    /// </summary>
    private static Button SmallButton(string textKey, string? icon, Action onClick)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (icon is not null)
        {
            var mark = Icons.Create(icon, 14, Palette.TextMuted);
            mark.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(mark);
        }
        var label = new TextBlock { Text = Loc.T(textKey), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(label);

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(8),
            FontSize = 13,
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1)
        };
        button.Classes.Add("ghost");
        Loc.Bind(button, AutomationProperties.NameProperty, textKey);
        button.Click += (_, _) => onClick();
        return button;
    }

    private Control Footer()
    {
        // Configures the shared check button once; every Render afterwards changes only its
        // content and enabled state.
        var check = _check;
        check.Classes.Add("ghost");
        check.Padding = new Thickness(16, 9);
        check.CornerRadius = new CornerRadius(10);
        check.FontSize = 13.5;
        check.Background = Palette.Surface;
        check.BorderBrush = Palette.Border;
        check.BorderThickness = new Thickness(1);
        Loc.Bind(check, AutomationProperties.NameProperty, "lic.check");
        // Даёт то же, что случается само
        Loc.Bind(check, ToolTip.TipProperty, "lic.check.tip");
        check.Click += async (_, _) => await CheckAsync();

        var close = new Button
        {
            Padding = new Thickness(20, 9),
            CornerRadius = new CornerRadius(10),
            FontSize = 13.5,
            MinWidth = 120,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsCancel = true
        };
        Loc.Bind(close, ContentControl.ContentProperty, "common.close");
        close.Classes.Add("accent");
        close.Click += (_, _) => Close();

        // Columns: check button, stretching result text, close button.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(28, 14, 28, 18)
        };
        // Чтобы строка результата не налезала на кнопку справа
        _checkResult.Margin = new Thickness(14, 0, 16, 0);

        panel.Children.Add(check);
        panel.Children.Add(_checkResult);
        panel.Children.Add(close);

        Grid.SetColumn(_checkResult, 1);
        Grid.SetColumn(close, 2);

        return new Border
        {
            BorderBrush = Palette.Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = panel
        };
    }

    private Control CheckContent()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The icon colour tracks _check.IsEnabled, so it turns faint while the button is disabled.
        row.Children.Add(Icons.Create("refresh", 16, _check.IsEnabled ? Palette.Text : Palette.TextFaint));
        var label = new TextBlock { Text = Loc.T(_checking ? "lic.checking" : "lic.check"), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(label);
        return row;
    }

    private async Task CheckAsync()
    {
        // Ignores clicks while a check is already running.
        if (_checking)
            return;

        _checking = true;
        _checkKey = null;
        _checkError = null;
        // Renders with _checking set, disabling the button and showing the "checking" label.
        Render();

        try
        {
            var state = await _server.RequestLicenseAsync();
            // No state means unavailable; otherwise Online chooses between done and offline.
            _checkKey = state is null ? "lic.check.unavailable" : state.Online ? "lic.check.done" : "lic.check.offline";
        }
        catch (Exception ex)
        {
            // An exception becomes the failure key, and its message fills the formatted text.
            _checkKey = "lic.check.failed";
            _checkError = ex.Message;
        }
        finally
        {
            _checking = false;
            // Re-enables the button and shows the result.
            Render();
        }
    }

    private async Task CopyHwidAsync()
    {
        var hwid = _server.Hwid;
        // Does nothing when no HWID is known or the window has no clipboard.
        if (hwid is null || Clipboard is not { } clipboard)
            return;

        await clipboard.SetTextAsync(hwid);
        _hwidCopied = true;
        Render();

        // After two seconds the icon and tooltip return to the copy state.
        DispatcherTimer.RunOnce(() =>
        {
            _hwidCopied = false;
            Render();
        }, TimeSpan.FromSeconds(2));
    }

    // ---------- Общая раскладка ----------

    private static string TierText(string tier) => Loc.TryGet("j.tier." + tier) ?? tier;

    /// <summary>
    /// Looks up "j.lic.&lt;status&gt;" and falls back to the raw status token.
    /// </summary>
    private static string StatusText(string status) => Loc.TryGet("j.lic." + status) ?? status;

    /// <summary>
    /// Expired and revoked are red, grace and suspended amber, and every other token, unknown ones
    /// included, green.
    /// </summary>
    private static Color StatusColor(string status) => status switch
    {
        "expired" or "revoked" => Palette.Red,
        "grace" or "suspended" => Palette.Amber,
        _ => Palette.Green
    };

    /// <summary>
    /// Interprets the value as Unix seconds and converts it to local wall-clock time.
    /// </summary>
    private static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;

    /// <summary>Карточка с заголовком-акцентом</summary>
    private static Control Card(string icon, Color accent, string titleKey, params Control[] content)
    {
        var badge = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(10),
            Background = Palette.Tint(accent, 38),
            Child = Icons.Create(icon, 18, Palette.Solid(accent)),
            VerticalAlignment = VerticalAlignment.Center
        };

        var title = new TextBlock
        {
            Text = Loc.T(titleKey),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 6)
        };
        Grid.SetColumn(title, 1);
        head.Children.Add(badge);
        head.Children.Add(title);

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(head);
        foreach (var part in content)
            stack.Children.Add(part);

        return new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16),
            Child = stack
        };
    }

    /// <summary>
    /// The label takes the stretching column and the value hugs the right edge; every call here
    /// passes a localization key.
    /// </summary>
    private static Control Row(string label, Control value, bool labelIsKey = true)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 5) };
        var l = new TextBlock
        {
            Text = labelIsKey ? Loc.T(label) : label,
            FontSize = 13.5,
            Foreground = Palette.TextMuted,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0)
        };
        value.HorizontalAlignment = HorizontalAlignment.Right;
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);
        grid.Children.Add(l);
        grid.Children.Add(value);
        return grid;
    }

    /// <summary>
    /// Monospaced values are forced left-to-right so ids and the HWID keep their order in
    /// right-to-left languages; wrapping stops at 380 pixels.
    /// </summary>
    private static Control Value(string text, IBrush? color = null, bool mono = false) => new SelectableTextBlock
    {
        Text = text,
        FontSize = 13.5,
        FontWeight = FontWeight.SemiBold,
        Foreground = color ?? Palette.Text,
        FontFamily = mono ? Palette.Mono : FontFamily.Default,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Right,
        MaxWidth = 380,
        FlowDirection = mono ? FlowDirection.LeftToRight : Loc.Direction
    };

    private static Control Group(string title, Control body)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 6, 0, 2), Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12,
            Foreground = Palette.TextFaint,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(body);
        return stack;
    }

    /// <summary>
    /// Enabled chips use the accent colour and disabled ones grey with muted text; the label is
    /// localized while the tooltip keeps the raw option id.
    /// </summary>
    private static Control Chips(IEnumerable<string> opts, Color accent, bool on)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var opt in opts)
        {
            var color = on ? accent : Palette.Gray;
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            content.Children.Add(Icons.Create("check", 13, Palette.Solid(color)));
            content.Children.Add(new TextBlock
            {
                Text = Loc.TryGet("opt." + opt) ?? opt,
                FontSize = 12.5,
                Foreground = on ? Palette.Text : Palette.TextMuted,
                VerticalAlignment = VerticalAlignment.Center
            });

            var chip = new Border
            {
                Background = Palette.Tint(color, on ? (byte)31 : (byte)20),
                BorderBrush = Palette.Tint(color, 64),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 5),
                Margin = new Thickness(0, 0, 6, 6),
                Child = content
            };
            ToolTip.SetTip(chip, opt);
            wrap.Children.Add(chip);
        }
        return wrap;
    }

    /// <summary>
    /// A bordered surface around muted text, used for the server status notes.
    /// </summary>
    private static Control Note(string text) => new Border
    {
        Background = Palette.Surface,
        BorderBrush = Palette.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16, 10),
        Child = Muted(text)
    };

    /// <summary>
    /// Shared muted, wrapping text used for notes and hints.
    /// </summary>
    private static TextBlock Muted(string text) => new()
    {
        Text = text,
        FontSize = 13,
        LineHeight = 19,
        Foreground = Palette.TextMuted,
        TextWrapping = TextWrapping.Wrap
    };
}
