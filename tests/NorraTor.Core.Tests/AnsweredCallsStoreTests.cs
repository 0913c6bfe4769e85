/*
 * Exercises the store of answered calls in a fresh temp folder per test instance: it is trimmed to
 * the newest 300 entries, and a file that fails to parse reads as empty and is overwritten by the
 * next Add.
 */
using NorraTor.Core.Models;
using Xunit;

namespace NorraTor.Core.Tests;

public class AnsweredCallsStoreTests
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norrator-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Keeps_the_newest_300_entries()
    {
        var store = new AnsweredCallsStore(_folder);
        // Ids and timestamps both rise with i, so c1 is the oldest by insertion and by time alike;
        // 301 adds leave one to drop.
        for (var i = 1; i <= 301; i++) store.Add(new AnsweredCallEntry { SipCallId = "c" + i, AnsweredAtUnixMs = i });
        var all = store.Load();
        Assert.Equal(300, all.Count);
        Assert.DoesNotContain(all, e => e.SipCallId == "c1");
        Assert.Contains(all, e => e.SipCallId == "c301");
    }

    [Fact]
    public void A_corrupt_file_reads_as_empty_and_is_replaced_on_add()
    {
        var store = new AnsweredCallsStore(_folder);
        // Writing here relies on the store's constructor having created the folder already.
        File.WriteAllText(Path.Combine(_folder, "answered_calls.json"), "{not json");
        Assert.Empty(store.Load());
        store.Add(new AnsweredCallEntry { SipCallId = "x" });
        Assert.Equal("x", Assert.Single(store.Load()).SipCallId);
    }
}
