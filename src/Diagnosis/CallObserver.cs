/*
 * Follows SIP calls in captured packets, one state object per Call-ID, and counts RTP packets sent
 * to audio endpoints learned from SDP. Observe sends each packet one of two ways: non-SIP packets
 * go to CountRtp, and SIP requests and INVITE responses go to ObserveRequest or ObserveResponse,
 * which create, ring, answer or end calls. RTP is only counted once an INVITE, 180/183 or 2xx has
 * registered its endpoint in _audioEndpoints. The PBX address, from the constructor or
 * SetPbxAddress, decides call direction and which endpoints are PBX side, and SetPbxAddress
 * recomputes both for state already gathered.
 */
using PacketDotNet;

namespace HikariDenwaProbe.Diagnosis;

/// <summary>
/// キャプチャした SIP / RTP から、通話を一本ずつ追う。
///
/// <para>
/// パケットが流れていたかではなく <b>「呼び出され」「答え」「双方向に音が流れた」か</b> を見る。
/// </para>
///
/// <para>使い方：相手の PBX のアドレスを渡すと、通話の向きも判る。</para>
/// </summary>
public sealed class CallObserver
{
    /// <summary>
    /// While null, every call's direction is Unknown and no endpoint counts as PBX side.
    /// </summary>
    private string? _pbxAddress;

    public CallObserver(string? pbxAddress) => _pbxAddress = pbxAddress;

    /// <summary>
    /// PBX のアドレスを後から渡す。
    ///
    /// <para>
    /// それまでに見えた通話の向きと、音の宛先が PBX 側かどうかを付け直す。
    /// </para>
    /// </summary>
    public void SetPbxAddress(string? pbxAddress)
    {
        // Compared case-insensitively, and null against null also counts as equal, so repeating
        // the current value changes nothing.
        if (string.Equals(_pbxAddress, pbxAddress, StringComparison.OrdinalIgnoreCase))
        {
            return; // 同じ値なら何もしない
        }

        _pbxAddress = pbxAddress;
        foreach (var call in _calls.Values)
        {
            // Direction is recomputed from the source address stored when the first INVITE
            // arrived.
            call.Direction = DetermineDirection(call.SourceAddress);
            // Audio counted before the address was known is split again by where it went.
            call.RtpTowardPbx = call.RtpPerEndpoint.Where(p => IsPbxSideAddress(p.Key.Address)).Sum(p => p.Value);
            // The rest of the audio counts as from the PBX: per-endpoint counts of 120 to the PBX
            // address and 80 elsewhere give 120 toward and 80 from.
            call.RtpFromPbx = call.RtpPerEndpoint.Values.Sum() - call.RtpTowardPbx;
        }

        // Keys are copied first because the loop writes into the same dictionary it walks.
        foreach (var key in _audioEndpoints.Keys.ToList())
        {
            var entry = _audioEndpoints[key];
            _audioEndpoints[key] = (entry.CallId, IsPbxSideAddress(key.Address));
        }
    }

    /// <summary>呼び出し（180 / 183）が初めて見えたとき呼ばれる。</summary>
    public event Action<ObservedCall>? Ringing;

    /// <summary>
    /// Mutable per-call record; only ToObservation exposes it outside this class.
    /// </summary>
    private sealed class CallState
    {
        public string CallId { get; init; } = "";
        public string? SourceAddress { get; init; }
        public CallDirection Direction { get; set; }
        public string? FromNumber { get; init; }
        public string? ToNumber { get; init; }
        public DateTime StartedAt { get; init; }

        public bool SawRinging { get; set; }
        public bool SawAnswer { get; set; }
        /// <summary>
        /// Set once by the first final response (2xx or ≥300); later responses keep it because of
        /// ??=.
        /// </summary>
        public int? FinalStatus { get; set; }
        public string? FinalStatusText { get; set; }

        public int RtpTowardPbx { get; set; }
        public int RtpFromPbx { get; set; }
        /// <summary>
        /// Counts packets per destination address and port so SetPbxAddress can split them again by
        /// side.
        /// </summary>
        public Dictionary<(string Address, int Port), int> RtpPerEndpoint { get; } = [];

        public DateTime? AnsweredAt { get; set; }

        public DateTime? EndedAt { get; set; }

        /// <summary>
        /// この通話がいま回線を使っているか。
        /// </summary>
        public bool IsHoldingChannel =>
            EndedAt is null && (FinalStatus is null || FinalStatus.Value < 300);

        public bool CancelledByCaller { get; set; }

        /// <summary>
        /// The endpoint count passed on counts only endpoints that received at least one packet.
        /// </summary>
        public ObservedCall ToObservation() => new(
            CallId, Direction, FromNumber, ToNumber, StartedAt,
            SawRinging, SawAnswer, FinalStatus, FinalStatusText,
            RtpTowardPbx, RtpFromPbx,
            RtpPerEndpoint.Count(p => p.Value > 0),
            EndedAt, CancelledByCaller)
        {
            AnsweredAt = AnsweredAt
        };
    }

    /// <summary>
    /// Call-IDs are matched exactly (ordinal, case-sensitive).
    /// </summary>
    private readonly Dictionary<string, CallState> _calls = new(StringComparer.Ordinal);

    /// <summary>SDP で知った音の宛先ごとの、通話と PBX 側かどうか</summary>
    private readonly Dictionary<(string Address, int Port), (string CallId, bool IsPbxSide)> _audioEndpoints = [];

    private readonly RtpQualityTracker _quality = new();
    /// <summary>
    /// Returns the quality figures the tracker built from every packet counted in CountRtp.
    /// </summary>
    public IReadOnlyList<RtpStreamQuality> GetAudioQuality() => _quality.GetStreams();

    /// <summary>同時に回線を使っていた通話の最大数</summary>
    private int _highWaterMark;

    public void Observe(DateTime timestamp, Packet packet)
    {
        var message = SipMessage.TryExtract(packet);
        if (message is null)
        {
            // Anything that is not SIP is treated as possible RTP and kept only if its destination
            // is a registered audio endpoint.
            CountRtp(timestamp, packet);
            return;
        }

        var callId = SipMessage.GetCallId(message);
        if (callId is null)
        {
            // SIP without a Call-ID is dropped and does not update the high-water mark.
            return;
        }

        var ip = packet.Extract<IPPacket>();
        // A message with no status code is handled as a request.
        var status = SipMessage.TryGetStatusCode(message);
        if (status is null)
        {
            ObserveRequest(timestamp, message, callId, ip);
        }
        else
        {
            ObserveResponse(timestamp, message, callId, status.Value);
        }

        // いま回線を使っている通話の数
        var holding = _calls.Values.Count(c => c.IsHoldingChannel);
        // Rechecked after every SIP message with a Call-ID: two ringing calls plus a new INVITE
        // make three holding calls, raising the mark to 3.
        if (holding > _highWaterMark)
        {
            _highWaterMark = holding;
        }
    }

    /// <summary>
    /// Snapshot ordered by start time, built fresh on each call.
    /// </summary>
    public IReadOnlyList<ObservedCall> GetCalls() =>
        [.. _calls.Values.OrderBy(c => c.StartedAt).Select(c => c.ToObservation())];

    /// <summary>
    /// Current counts come from a fresh snapshot, the peak from the running field.
    /// </summary>
    public ChannelUsage GetChannelUsage()
    {
        IReadOnlyList<ObservedCall> calls = GetCalls();
        return new ChannelUsage(
            ChannelsInUse: calls.Count(c => c.IsHoldingChannel),
            TalkingCount: calls.Count(c => c.IsTalking),
            HighWaterMark: _highWaterMark,
            SawChannelLimit: calls.Any(c => c.IsChannelLimit));
    }

    private void ObserveRequest(DateTime timestamp, string message, string callId, IPPacket? ip)
    {
        // The first token of the start line, upper-cased, is the method; methods other than
        // INVITE, CANCEL and BYE are ignored.
        var method = SipMessage.GetStartLine(message).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToUpperInvariant();

        switch (method)
        {
            case "INVITE":
            {
                // A repeated INVITE for a known Call-ID reuses the existing state, so numbers,
                // start time and direction come from the first one.
                if (!_calls.TryGetValue(callId, out var call))
                {
                    var source = ip?.SourceAddress.ToString();
                    call = new CallState
                    {
                        CallId = callId,
                        StartedAt = timestamp,
                        SourceAddress = source,
                        Direction = DetermineDirection(source),
                        FromNumber = SipMessage.TryGetNumber(SipMessage.GetHeader(message, "From")),
                        ToNumber = SipMessage.TryGetNumber(SipMessage.GetHeader(message, "To"))
                    };
                    _calls[callId] = call;
                }
                // Every INVITE, repeated ones included, registers its SDP audio endpoint again.
                RegisterAudioEndpoint(message, call, ip?.SourceAddress.ToString());
                break;
            }
            case "CANCEL":
                if (_calls.TryGetValue(callId, out var cancelled))
                {
                    // CANCEL only sets the flag; EndedAt waits for a BYE or a response of 300 or
                    // above.
                    cancelled.CancelledByCaller = true;
                }
                break;
            case "BYE":
                if (_calls.TryGetValue(callId, out var byed))
                {
                    // Keeps the time of the first BYE.
                    byed.EndedAt ??= timestamp;
                }
                break;
        }
    }

    private void ObserveResponse(DateTime timestamp, string message, string callId, int status)
    {
        // Only responses whose CSeq method is INVITE affect call state.
        if (!string.Equals(SipMessage.GetCSeqMethod(message), "INVITE", StringComparison.Ordinal))
        {
            return; // OPTIONS / REGISTER / SUBSCRIBE の応答は電話として数えない
        }

        // Responses for a Call-ID whose INVITE was never seen are ignored.
        if (!_calls.TryGetValue(callId, out var call))
        {
            return;
        }

        switch (status)
        {
            // Among 1xx responses only 180 and 183 count; others such as 100 match no case.
            // Ringing fires once per call.
            case >= 100 and < 200 when status is 180 or 183:
                if (!call.SawRinging)
                {
                    call.SawRinging = true;
                    Ringing?.Invoke(call.ToObservation());
                }
                // A 180/183 can carry SDP, so its audio endpoint is registered too.
                RegisterAudioEndpoint(message, call, null);
                break;

            case >= 200 and < 300:
                call.SawAnswer = true;
                // AnsweredAt and FinalStatus keep their first values, so a repeated 200 does not
                // move them.
                call.AnsweredAt ??= timestamp;
                call.FinalStatus ??= status;
                RegisterAudioEndpoint(message, call, null);
                break;

            case >= 300:
                call.FinalStatus ??= status;
                call.FinalStatusText ??= SipMessage.GetStatusText(message);
                // After a 2xx the status stays the 2xx one, but EndedAt is still set, so the call
                // stops holding a channel.
                call.EndedAt ??= timestamp;
                break;
        }
    }

    /// <summary>
    /// An INVITE from the PBX address is Outgoing, any other known source is Incoming.
    /// </summary>
    private CallDirection DetermineDirection(string? sourceAddress)
    {
        if (_pbxAddress is null || sourceAddress is null)
        {
            return CallDirection.Unknown;
        }

        return string.Equals(sourceAddress, _pbxAddress, StringComparison.OrdinalIgnoreCase)
            ? CallDirection.Outgoing
            : CallDirection.Incoming;
    }

    private void RegisterAudioEndpoint(string message, CallState call, string? sourceAddress)
    {
        var audio = SipMessage.TryGetAudioEndpoint(message);
        if (audio is null)
        {
            return;
        }

        // A later SDP for the same address and port replaces the earlier mapping, so the most
        // recent call owns that endpoint.
        _audioEndpoints[audio.Value] = (call.CallId, IsPbxSideAddress(audio.Value.Ip));
    }

    /// <summary>
    /// False whenever no PBX address is set.
    /// </summary>
    private bool IsPbxSideAddress(string address) =>
        _pbxAddress is not null && string.Equals(address, _pbxAddress, StringComparison.OrdinalIgnoreCase);

    private void CountRtp(DateTime at, Packet packet)
    {
        // Saves unpacking packets before any SDP endpoint exists.
        if (_audioEndpoints.Count == 0)
        {
            return;
        }

        var udp = packet.Extract<UdpPacket>();
        var ip = packet.Extract<IPPacket>();
        if (udp is null || ip is null)
        {
            return;
        }

        // Only the destination is matched; the sender of the packet is not checked.
        var destination = (Address: ip.DestinationAddress.ToString(), Port: (int)udp.DestinationPort);
        // An endpoint whose call is no longer in _calls is skipped as well.
        if (!_audioEndpoints.TryGetValue(destination, out var endpoint) || !_calls.TryGetValue(endpoint.CallId, out var call))
        {
            return; // 宛先が通話の音の口でなければ、音ではない
        }

        // The per-endpoint tally lets SetPbxAddress redo the side split later.
        call.RtpPerEndpoint[destination] = call.RtpPerEndpoint.GetValueOrDefault(destination) + 1;

        // 数えるだけでなく、途切れや欠けも測る
        _quality.Observe(at, $"{destination.Address}:{destination.Port}", udp.PayloadData ?? udp.PayloadPacket?.Bytes);

        // 宛先が PBX 側の口なら PBX へ向かう音、そうでなければ PBX から出た音として数える
        if (endpoint.IsPbxSide)
        {
            call.RtpTowardPbx++;
        }
        else
        {
            call.RtpFromPbx++;
        }
    }
}
