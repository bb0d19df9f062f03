/*
 * Links this install to an account through the device-code flow. It starts the flow, hands the
 * user code to the caller, then sleeps and polls until the server approves, denies or expires it,
 * or the local deadline passes. After approval it calls LinkAsync with the account token. The
 * delays and the deadline both use the injected TimeProvider.
 */
using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>The code the user enters on the account page, and where.</summary>
public sealed record DeviceLinkPrompt(string UserCode, string VerificationUri, string? VerificationUriComplete);

public enum AccountLinkStatus { Ok, Failed, Denied, Expired, Unreachable }

/// <summary>Outcome of linking this install to an account: the plan and the hints the link returned.</summary>
public sealed record AccountLinkResult(AccountLinkStatus Status, string? Reason, string? Plan, bool VerifyEmail, string? TrialHint);

/// <summary>
/// Device-code flow (/v1/auth/device): show the user code, poll for the account token at the
/// server's interval until the user approves, denies or the code expires, then link the install.
/// </summary>
public sealed class AccountLinker
{
    private readonly LicenseClient _client;
    private readonly TimeProvider _time;

    public AccountLinker(LicenseClient client, TimeProvider? time)
    {
        // A null client throws. A null time falls back to the system clock.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _time = time ?? TimeProvider.System;
    }

    public async Task<AccountLinkResult> LinkAsync(Func<DeviceLinkPrompt, Task> onPrompt, CancellationToken ct = default)
    {
        var start = await _client.StartDeviceLinkAsync(ct);
        if (!start.Reachable) return Result(AccountLinkStatus.Unreachable, start.Result);
        // Needs an "ok" result and all three strings; otherwise the start result text is returned
        // as Failed.
        if (start.Result != "ok" || start.Str("device_code") is not { } deviceCode
            || start.Str("user_code") is not { } userCode || start.Str("verification_uri") is not { } uri)
            return Result(AccountLinkStatus.Failed, start.Result);

        // Server interval, at least 1 s, default 5 s: 0 becomes 1 s.
        var interval = TimeSpan.FromSeconds(Math.Max(1, start.Num("interval") ?? 5));
        // Default lifetime is 600 s, counted from before the prompt, so time spent in onPrompt
        // uses up the window.
        var deadline = _time.GetUtcNow().AddSeconds(start.Num("expires_in") ?? 600);
        await onPrompt(new DeviceLinkPrompt(userCode, uri, start.Str("verification_uri_complete")));

        while (true)
        {
            // Every poll, the first one included, comes after a full interval.
            await Task.Delay(interval, _time, ct);
            // The deadline is checked after each delay and before polling, so a poll never starts
            // once the local lifetime has passed.
            if (_time.GetUtcNow() >= deadline) return Result(AccountLinkStatus.Expired, "expired_token");
            var poll = await _client.PollDeviceTokenAsync(deviceCode, ct);
            if (!poll.Reachable) return Result(AccountLinkStatus.Unreachable, poll.Result);
            switch (poll.Result)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    // Each slow_down adds 5 s for the rest of the flow: 5 s, then 10 s, then 15 s.
                    interval += TimeSpan.FromSeconds(5);
                    continue;
                case "access_denied":
                    return Result(AccountLinkStatus.Denied, poll.Result);
                case "expired_token":
                    return Result(AccountLinkStatus.Expired, poll.Result);
            }
            // Any other result, or "ok" without a token, ends the flow as Failed with that result
            // text.
            if (poll.Result != "ok" || poll.Str("account_token") is not { } token)
                return Result(AccountLinkStatus.Failed, poll.Result);

            var link = await _client.LinkAsync(token, ct);
            if (!link.Reachable) return Result(AccountLinkStatus.Unreachable, link.Result);
            if (link.Result != "ok") return Result(AccountLinkStatus.Failed, link.Result);
            // Only a JSON true counts; a string "true" or a missing field gives false.
            var verifyEmail = link.Data.ValueKind == JsonValueKind.Object
                              && link.Data.TryGetProperty("verify_email", out var v) && v.ValueKind == JsonValueKind.True;
            return new AccountLinkResult(AccountLinkStatus.Ok, null, link.Str("plan"), verifyEmail, link.Str("trial_hint"));
        }
    }

    /// <summary>
    /// Failure results carry the server's result text as Reason and no plan or hints.
    /// </summary>
    private static AccountLinkResult Result(AccountLinkStatus status, string reason) => new(status, reason, null, false, null);
}
