/*
 * Holds a line-information probe result: an outcome, message and optional detail, plus an optional
 * snapshot whose derived properties merge and filter its phone numbers.
 */
using System.Collections.Generic;
using System.Linq;

namespace HikariDenwaProbe.LineInfo;

public sealed record LineInfoSnapshot(
    string? ContractedNumber,
    IReadOnlyList<string> AdditionalNumbers,
    string? SipDomain,
    string? HgwManagementUrl,
    IReadOnlyList<string> SipServers,
    string? AssignedAddress)
{
    /// <summary>
    /// Contracted number first, then additional ones, dropping blank entries; rebuilt on every
    /// read, so a null contracted number with ["", "0312"] yields ["0312"].
    /// </summary>
    public IReadOnlyList<string> AllNumbers =>
        (ContractedNumber is null
            ? AdditionalNumbers
            : AdditionalNumbers.Prepend(ContractedNumber))
        .Where(n => !string.IsNullOrWhiteSpace(n))
        .ToList();

    /// <summary>
    /// True only if a non-blank number survives that filtering.
    /// </summary>
    public bool HasPhoneService => AllNumbers.Count > 0;
}

public sealed record LineInfoResult(
    LineInfoOutcome Outcome,
    string Message,
    string? Detail,
    LineInfoSnapshot? Snapshot);
