/*
 * Records that hold a deduplication run's outcome: the matches, the matched local ids, removal
 * suggestions, and statistics with counts and the bytes sent and received.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace TalbeLio.Core.Link;

public sealed record DedupeStats(
    int Entries,
    int Candidates,
    int PartialMatches,
    int FullHashed,
    int VerifiedMatches,
    long BytesSent,
    long BytesReceived);

public sealed record DedupeResult(
    IReadOnlyList<DedupeMatch> Matches,
    IReadOnlyList<string> MatchedLocalIds,
    IReadOnlyList<RemovalSuggestion> Suggestions,
    DedupeStats Stats);
