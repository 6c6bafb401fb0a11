/*
 * Converts public peer-connection and data-stream settings into their proto messages, checking
 * each value before it is copied. Each ToProto builds a fresh message and sets only the fields
 * whose nullable property has a value. It throws rather than returning when a value is out of
 * range.
 */
using System;
using System.Collections.Generic;
using SelvaTo.Proto;

namespace SelvaTo.Rtc
{
    public class RtcConfiguration
    {
        public IList<IceServer> IceServers { get; set; } = new List<IceServer>();
        public IceTransportType? IceTransportType { get; set; }
        public ContinualGatheringPolicy? ContinualGatheringPolicy { get; set; }
        /// <summary>
        /// Properties left null are never assigned, so those fields stay unset in the returned
        /// message.
        /// </summary>
        internal RtcConfig ToProto()
        {
            var proto = new RtcConfig();
            if (IceTransportType != null)
            {
                // Rejects values that are not named enum members, such as an arbitrary integer
                // cast to the enum type, before they reach the proto.
                if (!Enum.IsDefined(typeof(IceTransportType), IceTransportType.Value))
                    throw new ArgumentOutOfRangeException(
                        nameof(IceTransportType),
                        IceTransportType.Value,
                        "Unknown ICE transport type.");

                proto.IceTransportType = IceTransportType.Value;
            }

            if (ContinualGatheringPolicy != null)
            {
                if (!Enum.IsDefined(typeof(ContinualGatheringPolicy), ContinualGatheringPolicy.Value))
                    throw new ArgumentOutOfRangeException(
                        nameof(ContinualGatheringPolicy),
                        ContinualGatheringPolicy.Value,
                        "Unknown continual gathering policy.");

                proto.ContinualGatheringPolicy = ContinualGatheringPolicy.Value;
            }

            // A null list adds no servers rather than failing.
            if (IceServers != null)
            {
                foreach (var iceServer in IceServers)
                {
                    // A null entry or one with no URLs aborts the whole conversion, and servers
                    // already added are lost with the discarded message.
                    if (iceServer == null || iceServer.Urls.Count == 0)
                        throw new ArgumentException(
                            "Every ICE server needs at least one URL.",
                            nameof(IceServers));

                    proto.IceServers.Add(iceServer.Clone());
                }
            }

            return proto;
        }
    }

    public class DataStreamOptions
    {
        /// <summary>
        /// The maximum number of bytes the stream may carry.
        /// </summary>
        public long? MaxPayloadByteLength { get; set; }
        internal RoomDataStreamOptions ToProto()
        {
            var proto = new RoomDataStreamOptions();
            if (MaxPayloadByteLength != null)
            {
                // Zero and negatives are rejected, which also keeps the ulong cast below from
                // wrapping: -1 would otherwise become 18446744073709551615.
                if (MaxPayloadByteLength.Value <= 0)
                    throw new ArgumentOutOfRangeException(
                        nameof(MaxPayloadByteLength),
                        MaxPayloadByteLength.Value,
                        "The maximum payload length must be positive.");

                proto.MaxPayloadByteLength = (ulong)MaxPayloadByteLength.Value;
            }

            return proto;
        }
    }
}
