/*
 * Immutable event-argument types that pair a room object with a changed value: a participant's
 * permissions, a republished local track with its earlier sid, an unpublished data track, or a
 * data channel's low-threshold setting. Internal constructors mean only SDK code creates them, and
 * every property is get-only.
 */
using System;
using SelvaTo.Proto;

namespace SelvaTo.Rtc
{
    public class ParticipantPermissionsChangedEventArgs : EventArgs
    {
        public Participant Participant { get; }
        public ParticipantPermission Permissions { get; }

        /// <summary>
        /// No argument is null-checked, so properties hold exactly what the caller passed.
        /// </summary>
        internal ParticipantPermissionsChangedEventArgs(Participant participant,
                                                        ParticipantPermission permissions)
        {
            Participant = participant;
            Permissions = permissions;
        }
    }

    public class LocalTrackRepublishedEventArgs : EventArgs
    {
        public LocalTrackPublication Publication { get; }
        public string PreviousSid { get; }
        public LocalParticipant Participant { get; }

        internal LocalTrackRepublishedEventArgs(LocalTrackPublication publication,
                                                string previousSid,
                                                LocalParticipant participant)
        {
            Publication = publication;
            PreviousSid = previousSid;
            Participant = participant;
        }
    }

    public class DataTrackUnpublishedEventArgs : EventArgs
    {
        public string Sid { get; }
        public RemoteDataTrack Track { get; }

        /// <summary>
        /// Sid is passed beside Track rather than read from it, so each property holds only its own
        /// constructor argument.
        /// </summary>
        internal DataTrackUnpublishedEventArgs(string sid, RemoteDataTrack track)
        {
            Sid = sid;
            Track = track;
        }
    }

    public class DataChannelBufferedAmountLowThresholdChangedEventArgs : EventArgs
    {
        public DataPacketKind Kind { get; }
        public ulong Threshold { get; }

        /// <summary>
        /// Threshold is stored as given with no range check, so zero passes through unchanged.
        /// </summary>
        internal DataChannelBufferedAmountLowThresholdChangedEventArgs(DataPacketKind kind,
                                                                        ulong threshold)
        {
            Kind = kind;
            Threshold = threshold;
        }
    }
}
