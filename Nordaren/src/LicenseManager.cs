using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The premium plan on this PC: the key and hours codes it holds, and what the service last said
/// about them. Nothing here grants time: the plan, the minutes and the voices are the service's
/// answers, and the local counts only ration them until it answers again.
/// </summary>
internal sealed class LicenseManager
{
    readonly string _path = Path.Combine(AppSettings.Folder, "license.json");
    string? _ownCode;
    string? _addedCode;
    bool _answered;
    bool _usedUp;
    int _failures;
    bool _retrying;

    public LicenseManager(AppSettings settings)
    {
        Settings = settings;
        try
        {
            if (File.Exists(_path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path)) is { } saved)
            {
                // The file is checked like a pasted key: a key that doesn't verify, or a code of the
                // wrong shape, is not held.
                if (saved.Key is { } key && LicenseKey.Verify(key).Key is { } verified) (Key, Email) = (key, verified.Email);
                _ownCode = HoursCode.IdOf(saved.OwnCode) is null ? null : saved.OwnCode;
                _addedCode = HoursCode.IdOf(saved.AddedCode) is null ? null : saved.AddedCode;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { Log.Error("license load", e); }
    }

    AppSettings Settings { get; }

    public event Action? Changed;

    public string? Key { get; private set; }
    public string? Email { get; private set; }
    /// <summary>The plan's name as the service gives it ("Plus", "Max"); null until it names one.</summary>
    public string? PlanName { get; private set; }
    public PremiumTime? Premium { get; private set; }
    /// <summary>When the premium time renews.</summary>
    public DateTime? Renews { get; private set; }
    /// <summary>When the subscription is next billed, which may differ from <see cref="Renews"/>.</summary>
    public DateTime? BillingRenews { get; private set; }
    public DateTime? SubscriptionRenews => BillingRenews ?? Renews;
    public DateTime? PurchaseStartedAt { get; set; }
    public string? BuyNote { get; set; }

    public bool IsSubscribed => Key is not null && Settings.SubActive == true;
    /// <summary>The key had a subscription once and the service now says it has ended.</summary>
    public bool IsLapsed => Key is not null && Settings.SubActive == false && Settings.SubLastActive is not null;
    public PlanStatus Status => IsSubscribed ? PlanStatus.Subscribed : IsLapsed ? PlanStatus.Lapsed : PlanStatus.Free;
    public bool PaymentDue => Settings.PaymentDue;
    public bool EverBoughtHours => Settings.EverBoughtHours;
    public int HoursEpoch => Settings.HoursEpoch;

    /// <summary>Premium runs on an hours code (the free minutes or bought hours), not a plan.</summary>
    public bool OnTrial => !IsSubscribed && (_ownCode ?? _addedCode) is not null;
    /// <summary>Premium runs on hours, a code's or an ended key's, so those are metered instead of a plan.</summary>
    public bool ShowsCodeTime => !IsSubscribed && Route is not null;
    /// <summary>Only a PC that holds nothing yet can ask for the free minutes; the service may still refuse.</summary>
    public bool CanStartTrial => Key is null && _ownCode is null && _addedCode is null;
    /// <summary>Hours are bought onto the plan the service confirmed, so buying waits for its answer.</summary>
    public bool CanBuyHours => _answered;

    public bool PremiumUsedUp => _usedUp || Premium is { } p
        && (p.ServerSaysUsedUp || PremiumTimeRule.UsedUp(p.UsedChars, p.LimitChars, p.ExtraChars, noIncluded: p.LimitChars <= 0));
    /// <summary>An hour or less left, the same line as the app's nearly-used notice.</summary>
    public bool PremiumIsLow => PremiumUsedUp || Premium is { MinutesLeft: <= 60 };

    PremiumHolder Holder => new(Key, Settings.SubActive == true,
        endedKeyHasHours: Settings.SubActive == false && Premium is { ExtraChars: > 0 }, _ownCode, _addedCode);
    /// <summary>What premium speech is charged to, or null when nothing here has time.</summary>
    public string? Route => Holder.Primary;
    public IReadOnlyList<string> RouteAlso => Holder.Also;
    public string? CodeToCopy => Holder.CodeToCopy;
    public string? AddedCode => Holder.AddedCode;

    /// <summary>The other codes ride along, so the service can draw on their hours too.</summary>
    public static void SendAlso(HttpRequestMessage request, IReadOnlyList<string> also)
    {
        if (also.Count > 0) request.Headers.Add("X-Also", string.Join(",", also));
    }

    /// <summary>The pack's payment link tagged with the code the hours go onto, or null with no code to tag.</summary>
    public string? BuyUrl(string baseUrl)
        => Holder.CodeToBuyOn is { } code ? baseUrl + "?client_reference_id=" + HoursCode.BuyId(code) : null;

    /// <summary>Asks the service what the key and codes hold now, unless a fresh answer is already here.</summary>
    public async Task CheckAsync(bool force)
    {
        if (SubscriptionReplies.SkipCheck(force, _answered, Settings.SubCheckedAt, DateTime.UtcNow)) return;
        await AskPlanAsync();
        if (_failures > 0 && !_retrying) _ = RetryAsync();
    }

    // No answer is no news: the last answer stands, and the service is asked again after 2, 4, 8…
    // minutes, up to half an hour, until it answers.
    async Task RetryAsync()
    {
        _retrying = true;
        while (_failures > 0)
        {
            await Task.Delay(SubscriptionReplies.RetryDelay(_failures));
            await AskPlanAsync();
        }
        _retrying = false;
    }

    async Task AskPlanAsync()
    {
        var bearer = Key ?? Route;
        var request = Net.Request(HttpMethod.Get, "/api/plan", bearer);
        SendAlso(request, new[] { Key, _ownCode, _addedCode }.OfType<string>().Where(c => c != bearer).ToList());
        var (status, body) = await AskAsync(request);
        var reply = SubscriptionReplies.Classify(status, body);
        if (reply == SubscriptionReply.Unknown || Parsed(status, body) is not { } o)
        {
            _failures++;
            Log.Info($"license check: no answer ({(status is { } s ? "HTTP " + s : "unreachable")})");
            return;
        }
        var now = DateTime.UtcNow;
        Settings.SubActive = reply == SubscriptionReply.Active;
        if (reply == SubscriptionReply.Active) Settings.SubLastActive = now;
        Settings.SubCheckedAt = now;
        Settings.PaymentDue = Field<bool>(o, "paymentDue");
        Settings.EverBoughtHours = Field<bool>(o, "everBought");
        Settings.HoursEpoch = Field<int>(o, "hoursEpoch");
        Settings.Save();
        PlanName = Field<string>(o, "plan");
        Renews = Field<DateTime>(o, "renews") is { Ticks: > 0 } renews ? renews : null;
        BillingRenews = Field<DateTime>(o, "billingRenews") is { Ticks: > 0 } billed ? billed : null;
        // No "limit" means no premium time at all, not an unlimited one.
        Premium = o.ContainsKey("limit")
            ? new PremiumTime(Field<int>(o, "used"), Field<int>(o, "limit"), Field<int>(o, "perMinute"), Field<int>(o, "extra"), Field<bool>(o, "usedUp"))
            : null;
        _usedUp = false;
        // A key's own code is where hours bought under it go; a code already held is kept.
        if (_ownCode is null && Field<string>(o, "code") is { } code && HoursCode.IdOf(code) is not null)
        {
            _ownCode = code;
            Save();
        }
        _answered = true;
        _failures = 0;
        Changed?.Invoke();
    }

    /// <summary>Takes a license key or an hours code; null once the service accepted it, else what to fix.</summary>
    public async Task<string?> ActivateAsync(string key)
    {
        // A key is verified here first, so a mistyped one never goes out.
        var code = HoursCode.Cleaned(key);
        var (verified, problem) = code is null ? LicenseKey.Verify(key) : (null, LicenseKey.Problem.None);
        if (problem == LicenseKey.Problem.Malformed)
            return "That isn't a license key or an hours code. A key starts with LIC1, a code with TRIAL1.";
        if (problem == LicenseKey.Problem.BadSignature)
            return "That key doesn't check out. Copy it again from your email, all of it.";
        var raw = code ?? new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        var request = Net.Request(HttpMethod.Post, "/api/activate", raw);
        request.Content = JsonContent.Create(new { install = Settings.InstallId });
        var (status, body) = await AskAsync(request);
        if (status is null) return "Couldn't reach the server. Try again later.";
        if (status is < 200 or >= 300)
            return Net.ErrorIn(body!) ?? $"The {(code is null ? "key" : "code")} wasn't accepted (HTTP {status}).";
        if (code is not null) _addedCode = code;
        else
        {
            // Another key's plan says nothing about this one.
            if (raw != Key) ForgetPlan();
            (Key, Email) = (raw, verified!.Email);
        }
        Save();
        await CheckAsync(true);
        Changed?.Invoke();
        return null;
    }

    /// <summary>Asks for the free minutes; null once the service handed out their code, else why not.</summary>
    public async Task<string?> StartTrialAsync()
    {
        var request = Net.Request(HttpMethod.Post, "/api/trial", null);
        request.Content = JsonContent.Create(new { install = Settings.InstallId });
        var (status, body) = await AskAsync(request);
        if (status is null) return "Couldn't reach the server. Try again later.";
        // The free minutes live on the code the service hands out; without one there are none.
        if (Parsed(status, body) is not { } o || Field<string>(o, "code") is not { } text || HoursCode.Cleaned(text) is not { } code)
            return Net.ErrorIn(body!) ?? $"The free minutes aren't available right now (HTTP {status}).";
        _ownCode = code;
        Save();
        await CheckAsync(true);
        return null;
    }

    /// <summary>The premium voices the service offers this route; empty when it refuses or can't be reached.</summary>
    public async Task<List<PremiumVoice>> VoicesAsync()
    {
        var (status, body) = await AskAsync(Net.Request(HttpMethod.Get, "/api/voices", Route));
        return Parsed(status, body)?["voices"] is JsonArray voices
            ? voices.OfType<JsonObject>().Select(v => new PremiumVoice(Field<string>(v, "id") ?? "",
                Field<string>(v, "name") ?? "", Field<string>(v, "detail") ?? "", Field<string>(v, "previewUrl") is { Length: > 0 } url ? url : null)).ToList()
            : [];
    }

    /// <summary>The billing page for the key's subscription, or null when there is none to open.</summary>
    public async Task<string?> ManageUrlAsync()
    {
        if (Key is null) return null;
        var (status, body) = await AskAsync(Net.Request(HttpMethod.Post, "/api/billing", Key));
        return Parsed(status, body) is { } o ? Field<string>(o, "url") : null;
    }

    /// <summary>Asks the service to email the key and codes bought with <paramref name="email"/>; what to tell the person.</summary>
    public async Task<string?> RecoverAsync(string email)
    {
        var request = Net.Request(HttpMethod.Post, "/api/recover", null);
        request.Content = JsonContent.Create(new { email = email.Trim() });
        var (status, body) = await AskAsync(request);
        return status is null ? "Couldn't reach the server. Try again later."
            : status is >= 200 and < 300 ? "If that email paid for Nordaren, your key and codes are on their way. Check your inbox."
            : Net.ErrorIn(body!) ?? $"That didn't go through (HTTP {status}). Try again later.";
    }

    /// <summary>Removes the key from this PC; codes stay, and the service is asked what they hold alone.</summary>
    public void Deactivate()
    {
        Key = Email = null;
        ForgetPlan();
        Save();
        Changed?.Invoke();
        _ = CheckAsync(true);
    }

    /// <summary>Spends the local estimate, e.g. 6 characters a word; the service's next answer replaces it.</summary>
    public void NotePremiumUse(int chars)
    {
        if (Premium is null) return;
        Premium = Premium.Spend(chars);
        Changed?.Invoke();
    }

    /// <summary>The service refused for want of time; held until it answers a check again.</summary>
    public void NoteUsedUp()
    {
        _usedUp = true;
        Changed?.Invoke();
    }

    /// <summary>The free characters the service said are left, e.g. 9000 of a 27,000 limit is 18,000 used.</summary>
    public void NoteFreeLeft(int charsLeft)
    {
        if (Premium is null) return;
        Premium = Premium with { UsedChars = Math.Max(0, Premium.LimitChars - charsLeft) };
        Changed?.Invoke();
    }

    void ForgetPlan()
    {
        (Settings.SubActive, Settings.SubLastActive, Settings.SubCheckedAt, Settings.PaymentDue) = (null, null, null, false);
        Settings.Save();
        (PlanName, Renews, BillingRenews, Premium, _answered) = (null, null, null, null, false);
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside and moved over, so a failed write keeps the key that was there.
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(new Saved(Key, _ownCode, _addedCode)));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("license save", e); }
    }

    /// <summary>The status and body of the service's answer, or nulls when it couldn't be reached.</summary>
    static async Task<(int? Status, string? Body)> AskAsync(HttpRequestMessage request)
    {
        try
        {
            using (request)
            using (var reply = await Net.Http.SendAsync(request))
                return ((int)reply.StatusCode, await reply.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return (null, null); }
    }

    /// <summary>The JSON object of a 2xx answer, or null.</summary>
    static JsonObject? Parsed(int? status, string? body)
    {
        try { return status is >= 200 and < 300 && body is not null ? JsonNode.Parse(body) as JsonObject : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>A field of the wrong type reads as missing: "true" as a string is no bool.</summary>
    static T? Field<T>(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue(out T? x) ? x : default;

    sealed record Saved(string? Key, string? OwnCode, string? AddedCode);
}
