using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Nordaren.Core;

namespace Nordaren;

/// <summary>
/// The usage funnel of <see cref="UsagePolicy"/>: each step once per install, stamped with the day it
/// was reached, kept until the service has it. Nothing is kept or sent while the person doesn't
/// share usage stats.
/// </summary>
internal sealed class UsageReporter
{
    public static string DefaultPath => Path.Combine(AppSettings.Folder, "usage.json");

    readonly AppSettings _settings;
    readonly string? _path;
    readonly Func<DateTime> _now;
    readonly Saved _saved = new();

    /// <summary>A null <paramref name="path"/> keeps everything in memory; a null clock is the real one.</summary>
    public UsageReporter(AppSettings settings, string? path, Func<DateTime>? clock)
    {
        _settings = settings;
        _path = path;
        _now = clock ?? (() => DateTime.Now);
        try
        {
            if (path is not null && File.Exists(path) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { } saved)
                _saved = saved;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { Log.Error("usage load", e); }
    }

    /// <summary>A first install is measured by default only outside the regions that need consent first.</summary>
    public void ApplyDefaultForNewInstall()
    {
        if (!_settings.IsNewInstall) return;
        _settings.ShareUsageStats = UsagePolicy.OnForNewInstall(RegionInfo.CurrentRegion.TwoLetterISORegionName);
        _settings.Save();
    }

    public void Step(string step)
    {
        if (!_settings.ShareUsageStats || _saved.Reached.Contains(step)) return;
        _saved.Reached.Add(step);
        _saved.Pending.Add(new UsageStep(step, UsagePolicy.Day(_now())));
        Save();
    }

    /// <summary>
    /// Only the steps a reading earns are kept: a usage record is a step and a day, so the app,
    /// length and voice of a reading stay on this PC.
    /// </summary>
    public void Reading(string? appId, bool selection, double seconds, int words, int sentences, string voice)
    {
        if (!_settings.ShareUsageStats) return;
        var (steps, firstDay) = UsagePolicy.ReadingSteps(_settings.FirstReadingDay, _now());
        // The first day is kept in the settings, and changes only with the first-reading step.
        if (firstDay != _settings.FirstReadingDay) { _settings.FirstReadingDay = firstDay; _settings.Save(); }
        foreach (var step in steps) Step(step);
    }

    /// <summary>A feature's first use, e.g. "doubleTap" as "feature-doubleTap".</summary>
    public void Feature(string name) => Step("feature-" + name);

    /// <summary>A reading that found nothing to read.</summary>
    public void Failed() => Step(UsagePolicy.FirstFailure);

    /// <summary>Sends the steps not yet sent, with the plan (max, plus, lapsed, trial or free); kept for next time when refused.</summary>
    public async Task SendIfDueAsync(string plan)
    {
        if (!_settings.ShareUsageStats || _saved.Pending.Count == 0) return;
        var batch = _saved.Pending.ToList();
        try
        {
            using var request = Net.Request(HttpMethod.Post, "/api/usage", null);
            request.Content = JsonContent.Create(new { install = _settings.InstallId, plan, steps = batch.Select(s => new { step = s.Step, day = s.Day }) });
            using var reply = await Net.Http.SendAsync(request);
            if (!reply.IsSuccessStatusCode) { Log.Info($"usage: HTTP {(int)reply.StatusCode}"); return; }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return; }
        // Steps reached while this was out are after the batch, and wait for the next send.
        _saved.Pending.RemoveRange(0, batch.Count);
        Save();
    }

    void Save()
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path + ".tmp", JsonSerializer.Serialize(_saved));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("usage save", e); }
    }

    sealed record UsageStep(string Step, string Day);

    /// <summary>Properties are public with setters so System.Text.Json can read and write them.</summary>
    sealed class Saved
    {
        public List<UsageStep> Pending { get; set; } = [];
        public List<string> Reached { get; set; } = [];
    }
}
