/*
 * Tests SipMessage's static helpers on raw message text. These cover headers in compact and folded
 * form, the CSeq method, the status line, phone numbers from From/To-style values, and the audio
 * address and port in the SDP body.
 */
using HikariDenwaProbe.Diagnosis;
using Xunit;

namespace HikariDenwaProbe.Tests;

public class SipMessageTests
{
    [Fact]
    public void ReadsCompactAndFoldedHeaders()
    {
        // "i" is the compact form of Call-ID, and the indented line continues Subject, joined by
        // one space. The lowercase CSeq method comes back uppercase. The "Subject: body" after the
        // blank line is body and is not read as a header, and a request line has no status code.
        var message = "INVITE sip:a@b SIP/2.0\r\ni: call-7\r\nSubject: first\r\n  second\r\nCSeq: 1 invite\r\n\r\nSubject: body";
        Assert.Equal("call-7", SipMessage.GetCallId(message));
        Assert.Equal("first second", SipMessage.GetHeader(message, "Subject"));
        Assert.Equal("INVITE", SipMessage.GetCSeqMethod(message));
        Assert.Null(SipMessage.TryGetStatusCode(message));
    }

    [Theory]
    [InlineData("\"A\" <sip:0312345678@host>;tag=x", "0312345678")]
    [InlineData("<tel:+81312345678>", "+81312345678")]
    [InlineData("03-1234-5678", "0312345678")]
    [InlineData("123456", null)]
    public void TakesTheNumberFromFromAndToForms(string header, string? number)
    {
        Assert.Equal(number, SipMessage.TryGetNumber(header));
    }

    [Fact]
    public void ReadsTheStatusCodeAndText()
    {
        Assert.Equal(180, SipMessage.TryGetStatusCode("SIP/2.0 180 Ringing\r\n\r\n"));
        Assert.Equal("403 Forbidden", SipMessage.GetStatusText("SIP/2.0 403 Forbidden\r\n\r\n"));
    }

    [Fact]
    public void TakesTheAudioEndpointFromTheSdp()
    {
        var message = "SIP/2.0 200 OK\r\nCSeq: 1 INVITE\r\n\r\nv=0\r\nc=IN IP4 192.0.2.5\r\nm=audio 4000 RTP/AVP 0\r\n";
        Assert.Equal(("192.0.2.5", 4000), SipMessage.TryGetAudioEndpoint(message));
        // A media port of 0 gives null instead of an endpoint.
        Assert.Null(SipMessage.TryGetAudioEndpoint(message.Replace("m=audio 4000", "m=audio 0")));
    }
}
