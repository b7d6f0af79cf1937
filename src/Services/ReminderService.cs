using System.Text.RegularExpressions;
using NexJot.Models;

namespace NexJot.Services;

/// <summary>
/// Periodic (20-second) scan of open files for due reminders. Not a Windows
/// toast service — fires events that the shell uses to surface the
/// reminder (toast window, tray balloon, etc.) and updates state.
///
/// Works off the parsed NoteDocument so it covers sections and the whole
/// file, and does an additional raw-content scan for bracketed reminder
/// tokens that aren't attached to a known section (and for files which
/// the parser doesn't extract).
/// </summary>
public class ReminderService : IDisposable
{
    /// <summary>
    /// Callbacks run on thread-pool threads, first after 2 s and then every 20 s. A Check that runs
    /// longer than 20 s can overlap the next one, which is why firing re-checks state under _lock.
    /// </summary>
    private readonly System.Threading.Timer _timer;
    private readonly List<NoteFile> _files = new();
    private readonly object _lock = new();
    /// <summary>
    /// Tokens that have already fired in this session, keyed by rawToken +
    /// resolved trigger time. For recurring reminders, re-firing is allowed
    /// because the resolved time changes each occurrence.
    /// </summary>
    private readonly HashSet<string> _firedRawTokens = new();

    /// <summary>
    /// Raised on a timer thread, outside _lock. Handlers that touch UI must marshal to the UI
    /// thread themselves.
    /// </summary>
    public event Action<ReminderFiredArgs>? ReminderDue;

    public ReminderService()
    {
        _timer = new System.Threading.Timer(TimerTick, null,
            TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(20));
    }

    private void TimerTick(object? _)
    {
        // An exception ends this scan for every remaining file. Those files are checked again on
        // the next tick.
        try { Check(); } catch { /* swallow */ }
    }

    public void Register(NoteFile file)
    {
        lock (_lock)
        {
            // A file that is already registered is not added twice, so it is scanned once per
            // tick.
            if (!_files.Contains(file)) _files.Add(file);
        }
    }

    public void Unregister(NoteFile file)
    {
        lock (_lock) { _files.Remove(file); }
    }

    private void Check()
    {
        var now = DateTime.Now;
        List<NoteFile> snapshot;
        // The scan works on a copy, so Register/Unregister during a scan don't break enumeration,
        // and handlers never run while _lock is held.
        lock (_lock) { snapshot = _files.ToList(); }

        foreach (var file in snapshot)
        {
            var doc = file.Document;

            // 1. Document-aware scan (sections + whole-file)
            if (doc != null)
            {
                foreach (var (rem, section) in doc.AllReminders())
                {
                    if (rem.Recurrence == RecurrenceKind.None)
                    {
                        // One-off: only fire if not already fired or dismissed.
                        if (rem.Fired || rem.Acknowledged) continue;
                        // The key is path plus token text. Identical one-off tokens in the same
                        // file share one key and fire once per session.
                        var tokenKey = TokenKey(file, rem.Raw);
                        lock (_lock)
                        {
                            if (_firedRawTokens.Contains(tokenKey)) continue;
                        }

                        var due = rem.ResolveDateTime();
                        // One-offs fire only when due within the last 12 hours. Example: due at
                        // 09:00, first seen at 20:00 (11 h late) still fires; first seen at 21:30
                        // it is skipped.
                        if (due > now) continue;
                        if (due < now.AddHours(-12)) continue;

                        // Mark fired before raising the event so a slow toast handler
                        // doesn't double-fire. The event handler shouldn't mutate the
                        // document, so this is safe.
                        bool shouldFire;
                        // This repeats the earlier checks because an overlapping tick may have
                        // fired the same reminder since then.
                        lock (_lock)
                        {
                            shouldFire = !rem.Fired && !rem.Acknowledged && !_firedRawTokens.Contains(tokenKey);
                            if (shouldFire)
                            {
                                rem.Fired = true;
                                _firedRawTokens.Add(tokenKey);
                            }
                        }
                        if (shouldFire)
                            ReminderDue?.Invoke(new ReminderFiredArgs(file, section, rem));
                    }
                    else
                    {
                        // Recurring: fire if the computed occurrence falls within
                        // a minute either side of now (tolerance for timer drift).
                        // rawToken alone is NOT unique enough — include the resolved
                        // trigger time so each occurrence fires exactly once.
                        var trigger = rem.ResolveNextDueDateTime(now);
                        // The window is ±1 minute and ticks are 20 s apart, so several ticks can
                        // see the same occurrence. Example: trigger 09:00 matches ticks at
                        // 08:59:30 and 09:00:40; the occurrence key lets only the first fire.
                        if (Math.Abs((trigger - now).TotalMinutes) < 1.0)
                        {
                            // Minute precision means all ticks inside one occurrence's window
                            // produce the same key.
                            var occKey = TokenKey(file, rem.Raw) + "|" + trigger.ToString("yyyy-MM-dd-HH-mm");
                            bool shouldFire;
                            lock (_lock)
                            {
                                shouldFire = !_firedRawTokens.Contains(occKey);
                                if (shouldFire) _firedRawTokens.Add(occKey);
                            }
                            if (shouldFire)
                                ReminderDue?.Invoke(new ReminderFiredArgs(file, section, rem));
                        }
                    }
                }
            }

            // 2. Raw-content scan (catches any reminders the parser missed)
            var raw = file.Content;
            if (string.IsNullOrEmpty(raw)) continue;
            // This also matches tokens the document scan handled. When rem.Raw equals the matched
            // text, the shared key stops a second firing.
            foreach (Match m in RawRx.Matches(raw))
            {
                var token = m.Value;
                var rem = ParseInline(m);
                if (rem == null) continue;

                if (rem.Recurrence == RecurrenceKind.None)
                {
                    // One-off inline reminder
                    var tokenKey = TokenKey(file, token);
                    lock (_lock) { if (_firedRawTokens.Contains(tokenKey)) continue; }
                    var due = rem.ResolveDateTime();
                    if (due > now) continue;
                    if (due < now.AddHours(-12)) continue;
                    // HashSet.Add returns false if the key is present, so the check and the mark
                    // happen in one step under the lock.
                    lock (_lock) { if (!_firedRawTokens.Add(tokenKey)) continue; }
                    ReminderDue?.Invoke(new ReminderFiredArgs(file, null, rem));
                }
                else
                {
                    // Recurring inline reminder
                    var trigger = rem.ResolveNextDueDateTime(now);
                    if (Math.Abs((trigger - now).TotalMinutes) < 1.0)
                    {
                        var occKey = TokenKey(file, token) + "|" + trigger.ToString("yyyy-MM-dd-HH-mm");
                        lock (_lock)
                        {
                            if (_firedRawTokens.Contains(occKey)) continue;
                            _firedRawTokens.Add(occKey);
                        }
                        ReminderDue?.Invoke(new ReminderFiredArgs(file, null, rem));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keys depend on FilePath, so after a rename or move a file's tokens get new keys.
    /// </summary>
    private static string TokenKey(NoteFile f, string rawToken) =>
        $"{f.FilePath}|{rawToken}";

    private static ReminderInline? ParseInline(Match m)
    {
        // re-parse the captured groups into a ReminderInline
        try
        {
            var inner = m.Groups[1].Value.Trim();
            var trimmed = inner;
            var hadPm = trimmed.EndsWith("pm", StringComparison.OrdinalIgnoreCase);
            var hadAm = trimmed.EndsWith("am", StringComparison.OrdinalIgnoreCase);
            // The regex allows whitespace before am/pm, hence the Trim after removing the suffix.
            if (hadPm || hadAm) trimmed = trimmed[..^2].Trim();
            var parts = trimmed.Split(':');
            if (parts.Length != 2) return null;
            if (!int.TryParse(parts[0], out int h)) return null;
            if (!int.TryParse(parts[1], out int min)) return null;
            // Example: "3pm" gives 15, "12pm" stays 12, "12am" gives 0. A time without a suffix is
            // taken as 24-hour.
            if (hadPm && h < 12) h += 12;
            if (hadAm && h == 12) h = 0;
            if (h < 0 || h > 23 || min < 0 || min > 59) return null;
            var time = new TimeOnly(h, min);

            DateOnly? date = null;
            var recurrence = RecurrenceKind.None;
            DayOfWeek? weeklyDay = null;
            int? monthlyDay = null;
            if (m.Groups[2].Success)
            {
                var mod = m.Groups[2].Value.Trim();
                if (mod.StartsWith("daily", StringComparison.OrdinalIgnoreCase))
                {
                    recurrence = RecurrenceKind.Daily;
                }
                else if (mod.StartsWith("weekly", StringComparison.OrdinalIgnoreCase))
                {
                    recurrence = RecurrenceKind.Weekly;
                    // An unrecognised day name leaves WeeklyDay null while Recurrence stays
                    // Weekly.
                    var rest = mod["weekly".Length..].Trim().ToLowerInvariant();
                    weeklyDay = rest switch
                    {
                        "mon" or "monday" => DayOfWeek.Monday,
                        "tue" or "tuesday" => DayOfWeek.Tuesday,
                        "wed" or "wednesday" => DayOfWeek.Wednesday,
                        "thu" or "thursday" => DayOfWeek.Thursday,
                        "fri" or "friday" => DayOfWeek.Friday,
                        "sat" or "saturday" => DayOfWeek.Saturday,
                        "sun" or "sunday" => DayOfWeek.Sunday,
                        _ => null
                    };
                }
                else if (mod.StartsWith("monthly", StringComparison.OrdinalIgnoreCase))
                {
                    recurrence = RecurrenceKind.Monthly;
                    // A day outside 1–31 leaves MonthlyDay null while Recurrence stays Monthly.
                    if (int.TryParse(mod["monthly".Length..].Trim(), out var dom) && dom >= 1 && dom <= 31)
                        monthlyDay = dom;
                }
                else
                {
                    var dparts = mod.Split('/');
                    if (dparts.Length == 2 &&
                        int.TryParse(dparts[0], out int a) &&
                        int.TryParse(dparts[1], out int b))
                    {
                        // Determine month/day: a value above 12 must be the day
                        int dayN, monthN;
                        // Example: "25/12" gives 25 December, "12/25" gives 25 December, and "3/4"
                        // gives 4 March.
                        if (a > 12) { dayN = a; monthN = b; }
                        else if (b > 12) { monthN = a; dayN = b; }
                        else { monthN = a; dayN = b; }   // ambiguous: month/day
                        // The year is always the current year. An impossible date such as 2/30
                        // throws, so Date stays null.
                        try { date = new DateOnly(DateTime.Today.Year, monthN, dayN); }
                        catch { /* skip invalid */ }
                    }
                }
            }

            return new ReminderInline
            {
                Raw = m.Value,
                Time = time,
                Date = date,
                Recurrence = recurrence,
                WeeklyDay = weeklyDay,
                MonthlyDay = monthlyDay
            };
        }
        catch { return null; }
    }

    // Matches unchecked reminder tokens. The (?<!') lookbehind skips tokens
    // preceded by a quote.
    private static readonly Regex RawRx = new(
        @"(?<!')\[@(\d{1,2}:\d{2}(?:\s*[aApP][mM])?)(?:\s+(\d{1,2}/\d{1,2}|daily|weekly\s+\w+|monthly\s+\d{1,2}))?\](?!\s*✓)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Timer.Dispose() does not wait for a callback already running, so a scan may finish after
    /// this returns.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}

public class ReminderFiredArgs
{
    public NoteFile NoteFile { get; }
    /// <summary>
    /// Read live from NoteFile, so it can differ from the document that was scanned when the
    /// reminder fired.
    /// </summary>
    public NoteDocument? Document => NoteFile.Document;
    public SectionNode? Section { get; }
    public ReminderInline Reminder { get; }

    public ReminderFiredArgs(NoteFile file, SectionNode? section, ReminderInline reminder)
    {
        NoteFile = file;
        Section = section;
        Reminder = reminder;
    }
}
