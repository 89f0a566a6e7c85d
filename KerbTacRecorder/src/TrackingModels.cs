/*
 * Holds the mutable per-vessel and per-actor tracking state and small records used by the
 * recorder. It also defines SegmentSpill, which parks a segment's JSON on disk and gives it back
 * only if the file is byte-for-byte unchanged. Write stores the UTF-8 bytes and keeps their length
 * and SHA-256 digest, and ReadVerified checks both before decoding.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using KerbTac.Core;
using KerbTac.Core.Sampling;

namespace KerbTac.Recorder
{
    internal sealed class VesselTrackState
    {
        public Vessel Vessel;
        public VesselInfo Info;
        public SampleRingBuffer Buffer;
        public TrackSegment Tail;
        public bool IncludeResources;
        public double LastSampleUt;
        /// <summary>
        /// When the next full sample falls due. It moves on by whole intervals, so a rate that is
        /// no multiple of the physics step still holds on average.
        /// </summary>
        public double NextSampleUt;
        /// <summary>
        /// Starts at negative infinity, so any finite time compares later than it.
        /// </summary>
        public double LastWrittenSampleUt = double.NegativeInfinity;
        public double LastActiveUt = double.NegativeInfinity;
        public bool BoundaryUnclaimed;
        public Quatd? LastPositionRotation;
        public VesselSample? LastPositionSample;
        public double PositionIntervalSeconds = TrackPolicy.PositionIntervalSeconds;
        public readonly VesselSummaryStats Summary = new VesselSummaryStats();
        public long SampleCount;
        public TrackSampleMode Mode = TrackSampleMode.Full;
        public string Source = "active";
        public BdaVesselSnapshot Bda;
        public bool StaticWritten;
        public bool WasTracked;
        public bool Retired;

        /// <summary>
        /// Spill files belonging to this track, each checked by SegmentSpill.ReadVerified when read
        /// back.
        /// </summary>
        public readonly List<SegmentSpill> Spills = new List<SegmentSpill>();
    }

    internal sealed class SegmentSpill
    {
        readonly string _path;
        readonly int _size;
        readonly byte[] _digest;
        public SegmentSpill(string path, int size, byte[] digest)
        { _path = path; _size = size; _digest = digest; }

        /// <summary>
        /// Writes one segment's JSON to disk and remembers its size and digest for ReadVerified.
        /// </summary>
        public static SegmentSpill Write(string path, string json)
        {
            // The size and digest are taken from these exact bytes, so ReadVerified compares
            // against what reached the file rather than against the string.
            byte[] data = Encoding.UTF8.GetBytes(json);
            File.WriteAllBytes(path, data);
            using (SHA256 sha = SHA256.Create())
                return new SegmentSpill(path, data.Length, sha.ComputeHash(data));
        }

        public string ReadVerified()
        {
            byte[] data = new byte[_size];
            using (FileStream stream = File.OpenRead(_path))
            {
                int offset = 0;
                // Stream.Read may return fewer bytes than asked, so it loops; a zero read before
                // _size bytes are in means the file shrank, and that counts as corruption.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0) throw Corrupt();
                    offset += read;
                }
                // Any byte left after _size means the file grew, which is also treated as
                // corruption.
                if (stream.ReadByte() != -1) throw Corrupt();
            }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] actual = sha.ComputeHash(data);
                // Compares every byte of the hash, and the first mismatch throws, so an altered
                // file is never decoded.
                for (int i = 0; i < actual.Length; i++) if (actual[i] != _digest[i]) throw Corrupt();
            }
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers write throw Corrupt() and the spill
        /// path appears in the message.
        /// </summary>
        InvalidDataException Corrupt()
        {
            return new InvalidDataException("Recording spill changed after capture: " + _path);
        }
    }

    internal sealed class ActorTrackState
    {
        public Vessel Vessel;
        public ActorInfo Info;
        public double LastSampleUt;
    }

    internal sealed class OrbitSpan
    {
        public VesselTrackState Track;
        public OrbitDef Orbit;
        public double StartUt;
        public double EndUt;
    }

    internal sealed class ImpactAttributionRecord
    {
        public double Ut;
        public string SourceId;
        public string TargetId;
        public string Weapon;
        public string ActorId;
        public string Body;
        public double Lat;
        public double Lon;
        public double Alt;
    }
}
