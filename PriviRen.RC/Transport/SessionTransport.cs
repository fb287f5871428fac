using System.Net.Sockets;
using PriviRen.RC.Direct;

namespace PriviRen.RC.Transport
{
    /// <summary>
    /// The data router. It sends each frame over the transport chosen for its kind and keeps the
    /// type and body bytes exact. Frames that may ride a direct lane use it when it is up.
    /// Everything else crosses the operator session on the bridge.
    /// </summary>
    internal sealed class SessionTransport
    {
        readonly BridgeTransport _bridge;
        readonly Dictionary<string, ITransport> _lanes;
        readonly Action<string> _log;

        public SessionTransport(Func<NetworkStream?> currentStream, object writeLock, Action<string> log)
        {
            _log = log;
            _bridge = new BridgeTransport(currentStream, writeLock);
            _lanes = new Dictionary<string, ITransport>(StringComparer.Ordinal)
            {
                ["data"] = new LaneTransport(DirectChannels.Data, log),
                ["audio"] = new LaneTransport(DirectChannels.Audio, log),
                ["file"] = new LaneTransport(DirectChannels.File, log),
            };
        }

        /// <summary>
        /// Sends one framed message. Returns false when the frame did not go out and the route
        /// tolerates that. A failed write on a lane whose policy is abort-on-failure throws
        /// instead of falling back to the bridge.
        /// </summary>
        public bool Send(byte type, byte[] body, int bodyLen)
        {
            var route = PacketRouting.For(type);
            ITransport lane;
            if (route.MayRideALane && _lanes.TryGetValue(route.LaneTag, out lane))
            {
                DirectChannels.FileRoute fileRoute = route.Lane == LanePolicy.AbortOnFailure
                    ? DirectChannels.FileEnvelopeRoute()
                    : DirectChannels.FileRoute.Free;
                // The file lane changed under a transfer in flight: continuing on another
                // transport would corrupt the file.
                if (fileRoute == DirectChannels.FileRoute.TransportGone)
                {
                    DirectChannels.MarkFilePinBroken();
                    throw new IOException("direct " + lane.Name +
                        " lane changed under a transfer in flight — aborting rather than continuing on another transport, which would corrupt the file");
                }
                // Bridge-only means exactly that: skip the lane, send on the bridge.
                bool laneUsable = lane.Up && fileRoute != DirectChannels.FileRoute.MustUseBridge;
                if (laneUsable && lane.TrySend(type, body, bodyLen)) { Health.Report("transport", lane.Name, bodyLen); return true; }
                if (laneUsable && route.Lane == LanePolicy.AbortOnFailure)
                    throw new IOException("direct " + lane.Name + " lane dropped mid-transfer");
            }
            try
            {
                if (_bridge.TrySend(type, body, bodyLen)) { Health.Report("transport", "bridge", bodyLen); return true; }
                if (route.Bridge == BridgePolicy.Propagate)
                    throw new IOException("no operator session to carry " + route.Name + " (type " + type + ")");
                return false;
            }
            catch (Exception ex) when (route.Bridge == BridgePolicy.Swallow)
            {
                _log(SessionIsOver(ex)
                    ? "[TX] " + route.Name + " (type " + type + ") did not go out — the session was ending."
                    : "[TX] " + route.Name + " (type " + type + ") failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks whether this failure is the session ending rather than a real fault. It walks
        /// the whole InnerException chain looking for a disposed object or a socket error that
        /// means the connection is gone.
        /// </summary>
        internal static bool SessionIsOver(Exception ex)
        {
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                if (e is ObjectDisposedException) return true;
                var se = e as SocketException;
                if (se != null) switch (se.SocketErrorCode)
                {
                    case SocketError.OperationAborted:
                    case SocketError.Interrupted:
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                    case SocketError.NotConnected:
                    case SocketError.Shutdown: return true;
                }
            }
            return false;
        }

        /// <summary>Sends a control command as UTF-8 text, as the reader decodes it.</summary>
        public bool SendCommand(string cmd)
        {
            try
            {
                byte[] b = System.Text.Encoding.UTF8.GetBytes(cmd);
                return Send(9, b, b.Length);
            }
            catch (Exception ex) { _log("[TX] control command failed before send: " + ex.Message); return false; }
        }

        /// <summary>
        /// Sends a command that may be the last thing this process ever sends. It goes straight
        /// to the bridge and is flushed, so the bytes are on the wire before the process exits.
        /// </summary>
        public bool SendGoodbye(string cmd)
        {
            try
            {
                byte[] b = System.Text.Encoding.ASCII.GetBytes(cmd);
                return _bridge.Send(9, b, b.Length, true);
            }
            catch (Exception ex)
            {
                _log(SessionIsOver(ex)
                    ? "[TX] goodbye '" + cmd + "' did not go out — the connection had already gone."
                    : "[TX] goodbye '" + cmd + "' failed: " + ex.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// The bridge path: type byte, 4-byte length, then the payload, all written under the
    /// session stream's write lock.
    /// </summary>
    internal sealed class BridgeTransport : ITransport
    {
        readonly Func<NetworkStream?> _current;
        readonly object _writeLock;

        public BridgeTransport(Func<NetworkStream?> current, object writeLock)
        { _current = current; _writeLock = writeLock; }

        public string Name { get { return "bridge"; } }
        public bool Up { get { return _current() != null; } }
        public bool TrySend(byte type, byte[] body, int bodyLen) { return Send(type, body, bodyLen, false); }

        /// <summary>
        /// Writes a type byte with nothing after it, atomically with respect to every other frame.
        /// </summary>
        public bool SendBare(byte type)
        {
            lock (_writeLock)
            {
                NetworkStream? ns = _current();
                if (ns == null) return false;
                ns.WriteByte(type);
                return true;
            }
        }

        /// <summary>flush=true pushes the bytes onto the wire before returning.</summary>
        public bool Send(byte type, byte[] body, int bodyLen, bool flush)
        {
            lock (_writeLock)
            {
                NetworkStream? ns = _current();
                if (ns == null) return false;
                ns.WriteByte(type); ns.Write(BitConverter.GetBytes(bodyLen), 0, 4); ns.Write(body, 0, bodyLen);
                if (flush) ns.Flush();
                return true;
            }
        }
    }

    /// <summary>A direct lane, driven through <see cref="DirectChannel"/>.</summary>
    internal sealed class LaneTransport : ITransport
    {
        readonly DirectChannel _chan;
        readonly Action<string> _log;
        public LaneTransport(DirectChannel chan, Action<string> log) { _chan = chan; _log = log; }
        public string Name { get { return _chan.Tag; } }
        public bool Up { get { return _chan.Up; } }
        public bool TrySend(byte type, byte[] body, int bodyLen) { return _chan.TryWriteFrame(type, body, bodyLen, _log); }
    }
}
