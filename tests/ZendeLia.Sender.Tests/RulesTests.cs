/*
 * Checks two pure rules. FilePreparationService.Prepare keeps files in place, zips folders into
 * the temporary directory, drops blank and missing paths, and first removes archives older than
 * two days. RecipientSelectionPolicy merges receivers by name and decides which page entry can be
 * selected.
 */
using System.IO.Compression;
using ZendeLia.Sender.Core.Services;

namespace ZendeLia.Sender.Tests;

public sealed class FilePreparationTests
{
    [Fact]
    public void Files_stay_as_they_are_folders_become_temporary_zips_and_missing_paths_are_dropped()
    {
        TestSetup.UseNewAppFolder();
        var paths = new AppPaths();
        var source = Directory.CreateTempSubdirectory("sender-prepare-").FullName;
        var file = Path.Combine(source, "a.txt");
        File.WriteAllText(file, "abc");
        var folder = Directory.CreateDirectory(Path.Combine(source, "Holiday")).FullName;
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        var sameName = Directory.CreateDirectory(Path.Combine(source, "more", "Holiday")).FullName;
        File.WriteAllText(Path.Combine(sameName, "c.txt"), "c");

        // Trace: a quoted, padded file, a folder, a second folder of the same name, a missing path
        // and a blank string give three prepared items.
        var prepared = new FilePreparationService(paths).Prepare([$" \"{file}\" ", folder, sameName, Path.Combine(source, "gone"), "  "]);

        Assert.Equal(3, prepared.Count);
        // The user's file is used in place: size 3 is the length of "abc", and the item is not
        // temporary.
        Assert.Equal((file, "a.txt", 3L, false), (prepared[0].Path, prepared[0].DisplayName, prepared[0].Size, prepared[0].IsTemporary));
        var zip = prepared[1];
        Assert.True(zip.IsTemporary);
        // Only the prefix is checked; the rest of the name is not fixed by this test.
        Assert.StartsWith("Holiday-", zip.DisplayName);
        Assert.Equal(paths.TempDirectory, Path.GetDirectoryName(zip.Path));
        using (var archive = ZipFile.OpenRead(zip.Path))
        {
            // Entries with an empty Name are folder entries, so the filter leaves the single file,
            // stored under the folder's own name.
            Assert.Equal("Holiday/b.txt", archive.Entries.Single(entry => entry.Name.Length > 0).FullName);
        }

        // A folder of the same name from another parent gets an archive of its own.
        using (var archive = ZipFile.OpenRead(prepared[2].Path))
        {
            Assert.Equal("Holiday/c.txt", archive.Entries.Single(entry => entry.Name.Length > 0).FullName);
        }

        // Disposing removes only the temporary archive, never the user's file.
        foreach (var item in prepared)
        {
            item.Dispose();
        }

        Assert.False(File.Exists(zip.Path));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void Archives_older_than_two_days_are_cleaned_up_before_preparing()
    {
        TestSetup.UseNewAppFolder();
        var paths = new AppPaths();
        var old = Path.Combine(paths.TempDirectory, "old.zip");
        var recent = Path.Combine(paths.TempDirectory, "recent.zip");
        // One archive is three days old and one is a day old, so they fall on either side of the
        // two-day limit.
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-3));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-1));

        Assert.Empty(new FilePreparationService(paths).Prepare([]));

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }
}

public sealed class RecipientSelectionPolicyTests
{
    /// <summary>
    /// Defaults: not connected, not selected, with a connection state.
    /// </summary>
    private static RecipientDomCandidate Candidate(int index, string name, bool connected = false, bool selected = false, bool hasState = true) =>
        new() { Index = index, Name = name, IsConnected = connected, IsSelected = selected, HasConnectionState = hasState };

    [Fact]
    public void Entries_with_the_same_trimmed_name_in_any_case_become_one_receiver_preferring_a_connected_one()
    {
        // Trace: "Office PC" and " office pc " merge, and the connected one's trimmed name is
        // kept. Laptop keeps its selection, and the blank name is dropped.
        var recipients = RecipientSelectionPolicy.BuildUniqueRecipients(
        [
            Candidate(0, "Office PC"),
            Candidate(1, " office pc ", connected: true),
            Candidate(2, "Laptop", selected: true),
            Candidate(3, "   ")
        ]);

        Assert.Equal(2, recipients.Count);
        Assert.Equal(("office pc", true), (recipients[0].Name, recipients[0].IsConnected));
        Assert.Equal(("Laptop", false, true), (recipients[1].Name, recipients[1].IsConnected, recipients[1].IsSelected));
    }

    [Fact]
    public void Only_a_connected_entry_or_one_unambiguous_entry_without_state_is_selectable()
    {
        // Three Laptop entries match "laptop" in any case. Of the two connected ones, the selected
        // one at index 2 wins.
        var connected = RecipientSelectionPolicy.FindExactSelectableCandidate(
            [Candidate(0, "Laptop"), Candidate(1, "Laptop", connected: true), Candidate(2, "Laptop", connected: true, selected: true)], "laptop");
        Assert.Equal(2, connected?.Index);

        // An entry that has a state but is not connected is not selectable.
        Assert.Null(RecipientSelectionPolicy.FindExactSelectableCandidate([Candidate(0, "Laptop")], "Laptop"));
        // Without state, a single entry is selectable, and among several the selected one is. Two
        // unselected entries are ambiguous and give null.
        Assert.Equal(0, RecipientSelectionPolicy.FindExactSelectableCandidate([Candidate(0, "Laptop", hasState: false)], "Laptop")?.Index);
        Assert.Equal(1, RecipientSelectionPolicy.FindExactSelectableCandidate(
            [Candidate(0, "Laptop", hasState: false), Candidate(1, "Laptop", selected: true, hasState: false)], "Laptop")?.Index);
        Assert.Null(RecipientSelectionPolicy.FindExactSelectableCandidate(
            [Candidate(0, "Laptop", hasState: false), Candidate(1, "Laptop", hasState: false)], "Laptop"));
        // "Laptop 2" is not an exact match, so even a connected entry is not found.
        Assert.Null(RecipientSelectionPolicy.FindExactSelectableCandidate([Candidate(0, "Laptop 2", connected: true)], "Laptop"));
    }
}
