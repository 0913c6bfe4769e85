// Stand-in for the SIPSorcery library (not served here): the media session of a call. It offers and
// answers SDP (one audio stream, PCMU and telephone-event) and sends DTMF as RFC 4733 RTP events to
// the far end's audio address, with the telephone-event type that the far end's SDP names. It carries no audio.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>An audio device: microphone (source) and speaker (sink).</summary>
    public interface IAudioEndPoint
    {
        Task PauseAudio();
        Task ResumeAudio();
    }

    public class MediaEndPoints
    {
        public IAudioEndPoint? AudioSink { get; set; }
        public IAudioEndPoint? AudioSource { get; set; }
    }
}

namespace SIPSorcery.Media
{
    using SIPSorceryMedia.Abstractions;

    public class VoIPMediaSession
    {
        private readonly Socket _rtpSocket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly uint _ssrc = (uint)Random.Shared.Next();
        private ushort _sequence;
        private int _sdpVersion;
        private uint _timestamp;
        private string _direction = "sendrecv";
        private IPEndPoint? _remoteRtp;
        private int _telephoneEventPayloadType = 101;

        public VoIPMediaSession(MediaEndPoints mediaEndPoints)
        {
            MediaEndPoints = mediaEndPoints;
            _rtpSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
        }

        public MediaEndPoints MediaEndPoints { get; }

        /// <summary>Whether RTP is taken from any address or only from the one in the far end's SDP.</summary>
        public bool AcceptRtpFromAny { get; set; } = true;

        /// <summary>The direction the far end's last SDP asked for.</summary>
        internal string RemoteDirection { get; private set; } = "sendrecv";

        public Task PutOnHold()
        {
            _direction = "sendonly";
            return Task.CompletedTask;
        }

        public Task TakeOffHold()
        {
            _direction = "sendrecv";
            return Task.CompletedTask;
        }

        /// <summary>SDP for an offer, or for the answer to the far end's last SDP.</summary>
        internal string CreateSdp(IPAddress address, bool answer)
        {
            var direction = !answer ? _direction : RemoteDirection switch
            {
                "sendonly" => "recvonly",
                "recvonly" => "sendonly",
                "inactive" => "inactive",
                _ => _direction,
            };
            var port = ((IPEndPoint)_rtpSocket.LocalEndPoint!).Port;
            return "v=0\r\n" +
                   $"o=- {_ssrc} {++_sdpVersion} IN IP4 {address}\r\n" +
                   "s=-\r\n" +
                   $"c=IN IP4 {address}\r\n" +
                   "t=0 0\r\n" +
                   $"m=audio {port} RTP/AVP 0 {_telephoneEventPayloadType}\r\n" +
                   "a=rtpmap:0 PCMU/8000\r\n" +
                   $"a=rtpmap:{_telephoneEventPayloadType} telephone-event/8000\r\n" +
                   $"a=fmtp:{_telephoneEventPayloadType} 0-16\r\n" +
                   $"a={direction}\r\n";
        }

        internal void SetRemoteDescription(string? sdp)
        {
            if (string.IsNullOrWhiteSpace(sdp)) return;
            var lines = sdp.Split('\n').Select(l => l.Trim()).ToList();
            var address = lines.LastOrDefault(l => l.StartsWith("c=IN IP4 "))?[9..];
            var media = lines.FirstOrDefault(l => l.StartsWith("m=audio "))?.Split(' ');
            if (address != null && media != null && IPAddress.TryParse(address, out var ip))
                _remoteRtp = new IPEndPoint(ip, int.Parse(media[1]));
            var telephoneEvent = lines.FirstOrDefault(l => l.StartsWith("a=rtpmap:") && l.Contains(" telephone-event/", StringComparison.OrdinalIgnoreCase));
            if (telephoneEvent != null) _telephoneEventPayloadType = int.Parse(telephoneEvent[9..telephoneEvent.IndexOf(' ')]);
            RemoteDirection = lines.LastOrDefault(l => l is "a=sendrecv" or "a=sendonly" or "a=recvonly" or "a=inactive")?[2..] ?? "sendrecv";
        }

        /// <summary>Sends one DTMF event (0-9, 10 for *, 11 for #) as RFC 4733 packets: a start and three ends.</summary>
        internal async Task SendDtmf(byte tone)
        {
            if (_remoteRtp == null) return;
            _timestamp += 1600;
            for (var i = 0; i < 4; i++)
            {
                bool end = i > 0;
                ushort duration = (ushort)(end ? 800 : 160);
                var packet = new byte[16];
                packet[0] = 0x80;
                packet[1] = (byte)((i == 0 ? 0x80 : 0) | _telephoneEventPayloadType);
                var sequence = ++_sequence;
                packet[2] = (byte)(sequence >> 8);
                packet[3] = (byte)sequence;
                for (var b = 0; b < 4; b++)
                {
                    packet[4 + b] = (byte)(_timestamp >> (24 - 8 * b));
                    packet[8 + b] = (byte)(_ssrc >> (24 - 8 * b));
                }
                packet[12] = tone;
                packet[13] = (byte)((end ? 0x80 : 0) | 10);
                packet[14] = (byte)(duration >> 8);
                packet[15] = (byte)duration;
                await _rtpSocket.SendToAsync(packet, _remoteRtp);
            }
        }

        internal void Close() => _rtpSocket.Close();
    }
}
