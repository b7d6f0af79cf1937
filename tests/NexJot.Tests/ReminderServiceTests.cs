/*
 * Checks that a one-off reminder already due fires exactly once through `ReminderDue` after a note
 * is registered, and that the acknowledged ("✓") reminder in the same note doesn't fire.
 */
using NexJot.Models;
using NexJot.Services;
using Xunit;

namespace NexJot.Tests;

public class ReminderServiceTests
{
    [Fact]
    public async Task DueOneOffReminder_FiresOnce_AndAcknowledgedOneNever()
    {
        var due = DateTime.Now.AddMinutes(-2);
        var token = $"[@{due:H:mm} {due:M/d}]";
        var note = new NoteFile
        {
            FilePath = "/tmp/r.note",
            Content  = $"# Call {{#c1}}\nRing Bob {token}\n---\n## Old {{#o1}}\nDone [@{due:H:mm} {due:M/d}] ✓\n---\n",
        };
        note.RefreshDocument();

        using var service = new ReminderService();
        var fired = new List<ReminderFiredArgs>();
        service.ReminderDue += a => { lock (fired) fired.Add(a); };
        service.Register(note);
        // The test waits 3.5 seconds for the service to notice the due reminder; the handler's
        // lock keeps its adds and this read from racing.
        await Task.Delay(3500);

        var only = Assert.Single(fired);
        Assert.Equal(token, only.Reminder.Raw);
        Assert.Equal("Call", only.Section?.Name);
    }
}
