/*
 * Turns recipient entries read from a page into a deduplicated list, and picks the single entry to
 * act on for a given name. Both paths compare names trimmed and case-insensitively through the
 * same normalization, so a blank name counts as "Receiver". Connected entries win over unconnected
 * ones, selected entries over unselected ones, and a lower Index breaks ties.
 */
using ZendeLia.Sender.Core.Models;

namespace ZendeLia.Sender.Core.Services;

internal sealed class RecipientDomCandidate
{
    public int Index { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsConnected { get; set; }

    public bool IsSelected { get; set; }

    public bool HasConnectionState { get; set; }
}

internal static class RecipientSelectionPolicy
{
    public static IReadOnlyList<SenderRecipient> BuildUniqueRecipients(
        IEnumerable<RecipientDomCandidate> candidates)
    {
        // Blank names are dropped before grouping, so the "Receiver" fallback never applies here.
        // For example, " Ann" and "ann" form one group, and the output name is the trimmed name of
        // the chosen entry.
        return candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Name))
            .GroupBy(
                candidate => NormalizeName(candidate.Name),
                StringComparer.OrdinalIgnoreCase)
            .Select(ChooseRepresentative)
            .Select(candidate => new SenderRecipient
            {
                Name = NormalizeName(candidate.Name),
                IsConnected = candidate.IsConnected,
                IsSelected = candidate.IsSelected
            })
            .ToList();
    }

    public static RecipientDomCandidate? FindExactSelectableCandidate(
        IReadOnlyList<RecipientDomCandidate> candidates,
        string recipientName)
    {
        var exactCandidates = candidates
            .Where(candidate => NamesEqual(candidate.Name, recipientName))
            .OrderBy(candidate => candidate.Index)
            .ToList();

        var selectableCandidate = exactCandidates
            .Where(candidate => candidate.IsConnected)
            .OrderByDescending(candidate => candidate.IsSelected)
            .ThenBy(candidate => candidate.Index)
            .FirstOrDefault();

        if (selectableCandidate is not null)
        {
            return selectableCandidate;
        }

        // With no connected match, a lone match whose connection state is unknown is still
        // returned. A lone match known to be disconnected falls through and yields null.
        if (exactCandidates.Count == 1 &&
            !exactCandidates[0].HasConnectionState)
        {
            return exactCandidates[0];
        }

        var unknownStateSelectedCandidates = exactCandidates
            .Where(candidate => !candidate.HasConnectionState && candidate.IsSelected)
            .Take(2)
            .ToList();

        return unknownStateSelectedCandidates.Count == 1
            ? unknownStateSelectedCandidates[0]
            : null;
    }

    public static bool NamesEqual(string? left, string? right)
    {
        return string.Equals(
            NormalizeName(left),
            NormalizeName(right),
            StringComparison.OrdinalIgnoreCase);
    }

    private static RecipientDomCandidate ChooseRepresentative(
        IGrouping<string, RecipientDomCandidate> group)
    {
        // Falls back to the whole group when no member is connected. First cannot throw here
        // because GroupBy never yields an empty group.
        return group
            .Where(candidate => candidate.IsConnected)
            .OrderByDescending(candidate => candidate.IsSelected)
            .ThenBy(candidate => candidate.Index)
            .FirstOrDefault()
            ?? group
                .OrderByDescending(candidate => candidate.IsSelected)
                .ThenBy(candidate => candidate.Index)
                .First();
    }

    private static string NormalizeName(string? name)
    {
        return string.IsNullOrWhiteSpace(name) ? "Receiver" : name.Trim();
    }
}
