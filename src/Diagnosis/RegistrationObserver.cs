using System.Text.RegularExpressions;
using PacketDotNet;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// What a registration watch concluded.
/// </summary>
public sealed record RegistrationObservation(
    RegistrationVerdict Verdict,
    int RegisterCount,
    int ResponseCount,
    int SipMessageCount,
    string? RejectionReason,
    IReadOnlyList<string> PhoneNumbers,
    DateTime? ObservationStartedAt,
    DateTime? StimulusAt,
    DateTime? LastPacketAt,
    DateTime? FirstRegisterAt,
    DateTime? RegisteredAt,
    string? PbxAddress,
    string? RegistrarAddress,
    TimeSpan WatchedFor = default)
{
    /// <summary>How long the line was watched for.</summary>
    public TimeSpan ObservationSpan => WatchedFor;

    /// <summary>Time span of observed traffic.</summary>
    public TimeSpan PacketSpan =>
        ObservationStartedAt is { } from && LastPacketAt is { } to
            ? to - from
            : TimeSpan.Zero;

    /// <summary>Time from stimulus to REGISTER 200 OK, if successful.</summary>
    public TimeSpan? TimeToRegister =>
        RegisteredAt is { } at && (StimulusAt ?? ObservationStartedAt) is { } from
            ? at - from
            : null;

    /// <summary>Time between the first REGISTER and its successful reply.</summary>
    public TimeSpan? RegisterRoundTrip =>
        FirstRegisterAt is { } from && RegisteredAt is { } to
            ? to - from
            : null;

    /// <summary>Whether the line is positively confirmed registered.</summary>
    public bool LineConfirmedHealthy => Verdict == RegistrationVerdict.Registered;
}

/// <summary>
/// Watches a capture for SIP REGISTER traffic and judges whether the line is
/// registered. A phone that isn't registered fails to receive calls regardless
/// of anything else.
/// </summary>
public sealed class RegistrationObserver
{
    private static readonly Regex SipUserPattern = new(@"sip:(\+?[0-9]+)@", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // How long to watch a line that's actively negotiating before concluding the
    // phone just isn't there. Two registration attempts in it is also conclusive.
    //
    // Long because a reply that takes a while isn't a failure.
    private static readonly TimeSpan SilenceThreshold = TimeSpan.FromMinutes(3);

    private readonly List<string> _phoneNumbers = new();
    /// <summary>
    /// Set at construction, so watch time includes any wait before the first packet arrives.
    /// </summary>
    private readonly DateTime _watchStartedAt = DateTime.Now;

    /// <summary>
    /// When the confirmation stimulus happened, so a registration can be timed
    /// against it. Set on the observer's own clock - the one packets are stamped
    /// with. May be set after observation has begun.
    /// </summary>
    public DateTime? StimulusAt { get; set; }

    private int _registerCount;
    private int _responseCount;
    private int _sipMessageCount;
    private string? _rejectionReason;
    private DateTime? _observationStartedAt;
    private DateTime? _lastPacketAt;
    private DateTime? _firstRegisterAt;
    private DateTime? _registeredAt;
    private bool _sawUnauthorized;
    private string? _pbxAddress;
    private string? _registrarAddress;

    /// <summary>
    /// Raised the moment a REGISTER is confirmed, so a watcher can stop
    /// waiting rather than sit out its timeout.
    /// </summary>
    public event Action<RegistrationObservation>? Registered;

    /// <summary>
    /// Feeds a captured packet. <paramref name="timestamp"/> must be the packet's
    /// capture time - see <see cref="WatchedSoFar"/> for why.
    /// </summary>
    public void Observe(DateTime timestamp, Packet packet)
    {
        // Only the first packet anchors the observation; every packet, SIP or not, moves the
        // last-packet time, so PacketSpan covers all captured traffic.
        _observationStartedAt ??= timestamp;
        _lastPacketAt = timestamp;

        // Non-SIP packets stop here, so they count toward timing but never toward any verdict.
        if (SipMessage.TryExtract(packet) is not { } text)
        {
            return;
        }

        // Counted before the REGISTER filter, so any SIP traffic at all turns a silent line's
        // verdict from NotObserved into Inconclusive.
        _sipMessageCount++;

        // Null when the packet has no IP layer; the PBX and registrar addresses then stay unset
        // for this message.
        var ip = packet.Extract<IPPacket>();

        if (SipMessage.TryGetStatusCode(text) is { } status)
        {
            ObserveResponse(timestamp, text, status, ip);
        }
        else
        {
            ObserveRequest(timestamp, text, ip);
        }
    }

    /// <summary>Current conclusion; valid at any time, including mid-watch.</summary>
    public RegistrationObservation GetObservation() => new(
        DetermineVerdict(),
        _registerCount,
        _responseCount,
        _sipMessageCount,
        _rejectionReason,
        _phoneNumbers.ToList(),
        _observationStartedAt,
        StimulusAt,
        _lastPacketAt,
        _firstRegisterAt,
        _registeredAt,
        _pbxAddress,
        _registrarAddress,
        WatchedSoFar);

    /// <summary>
    /// How long capture has run, by whichever clock is farther along.
    /// </summary>
    /// <remarks>
    /// Packet time and watch time need not agree. Packets can be stamped with a
    /// date that isn't now at all, and in a quiet capture packet time stops
    /// advancing while the watch goes on. Whichever reads further is used.
    /// </remarks>
    private TimeSpan WatchedSoFar
    {
        get
        {
            var watch = DateTime.Now - _watchStartedAt;
            var span = _observationStartedAt is not null && _lastPacketAt is not null
                ? _lastPacketAt.Value - _observationStartedAt.Value
                : TimeSpan.Zero;
            // Taking the larger clock keeps a stalled or oddly dated capture from holding the
            // verdict back. Example: packets spanning 40 s after a 4-minute watch give 4 minutes.
            return watch > span ? watch : span;
        }
    }

    private void ObserveRequest(DateTime timestamp, string message, IPPacket? ip)
    {
        if (!SipMessage.GetStartLine(message).StartsWith("REGISTER", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _registerCount++;
        _firstRegisterAt ??= timestamp;

        // The PBX is the source of its own REGISTER.
        _pbxAddress ??= ip?.SourceAddress.ToString();
    }

    private void ObserveResponse(DateTime timestamp, string message, int status, IPPacket? ip)
    {
        // Other methods' replies in the same capture must not be mistaken for
        // the registrar answering.
        if (!string.Equals(SipMessage.GetCSeqMethod(message), "REGISTER", StringComparison.Ordinal))
        {
            return;
        }

        _responseCount++;
        // Taken from the first REGISTER reply of any status, provisional ones included.
        _registrarAddress ??= ip?.SourceAddress.ToString();

        switch (status)
        {
            case < 200:
                // Provisional - nothing to act on.
                break;
            case < 300:
                // Only the first success is timed; later 2xx refreshes still collect numbers and
                // raise the event again.
                _registeredAt ??= timestamp;
                CollectPhoneNumbers(message);
                // Handlers run synchronously inside Observe, on the caller's thread, before it
                // returns.
                Registered?.Invoke(GetObservation());
                break;
            case < 400:
                // A redirect - nothing to act on.
                break;
            // Must stay ahead of the default arm, or a challenge would be recorded as a rejection.
            case 401 or 407:
                // A digest challenge is not a failure - the client retries with
                // credentials.
                _sawUnauthorized = true;
                break;
            default:
                // The first rejection text is kept; later ones don't overwrite it.
                _rejectionReason ??= SipMessage.GetStatusText(message);
                break;
        }
    }

    private void CollectPhoneNumbers(string message)
    {
        // P-Associated-URI is preferred; To is used only when it is absent.
        var header = SipMessage.GetHeader(message, "P-Associated-URI")
                     ?? SipMessage.GetHeader(message, "To");
        if (header is null)
        {
            return;
        }

        foreach (Match match in SipUserPattern.Matches(header))
        {
            // A leading plus is kept, so "+81…" and "81…" are stored as different numbers.
            var number = match.Groups[1].Value;
            if (!_phoneNumbers.Contains(number))
            {
                _phoneNumbers.Add(number);
            }
        }
    }

    private RegistrationVerdict DetermineVerdict()
    {
        // Checked first, so a success outranks any rejection seen earlier in the capture.
        if (_registeredAt is not null)
        {
            return RegistrationVerdict.Registered;
        }

        // An explicit rejection is conclusive on its own.
        if (_rejectionReason is not null)
        {
            return RegistrationVerdict.Rejected;
        }

        if (_registerCount > 0)
        {
            // A digest challenge, or any other reply, means the registrar has
            // heard the REGISTER, so negotiation is still under way.
            if (_sawUnauthorized || _responseCount > 0)
            {
                return RegistrationVerdict.InProgress;
            }

            // Two attempts separated below the watch length is conclusive even
            // without a reply.
            if (_registerCount >= 2 || HasWatchedLongEnough)
            {
                return RegistrationVerdict.NoResponse;
            }

            return RegistrationVerdict.InProgress;
        }

        // SIP traffic without any REGISTER stays Inconclusive however long the watch runs.
        if (_sipMessageCount > 0)
        {
            return RegistrationVerdict.Inconclusive;
        }

        // Total SIP silence becomes NotObserved only after the threshold; before that it may just
        // be too early.
        return HasWatchedLongEnough ? RegistrationVerdict.NotObserved : RegistrationVerdict.Inconclusive;
    }

    private bool HasWatchedLongEnough => WatchedSoFar >= SilenceThreshold;
}
