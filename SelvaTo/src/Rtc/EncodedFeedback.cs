namespace SelvaTo.Rtc
{
    /// <summary>
    /// Suggested rate-adaptation parameters from a subscriber-side receiver.
    /// Treat as advisory hints only.
    /// </summary>
    public class EncodedRateControl
    {
        /// <summary>
        /// Unsigned value in bits per second, as reported by the native feedback.
        /// </summary>
        public ulong TargetBitrateBps { get; }
        /// <summary>
        /// Frames per second as a double, so fractional rates such as 29.97 pass through unrounded.
        /// </summary>
        public double FramerateFps { get; }

        /// <summary>
        /// Built only from native feedback in TakeFeedback, never by application code.
        /// </summary>
        internal EncodedRateControl(ulong targetBitrateBps, double framerateFps)
        {
            TargetBitrateBps = targetBitrateBps;
            FramerateFps = framerateFps;
        }
    }

    /// <summary>
    /// Per-publisher feedback drained from an <see cref="EncodedVideoSource"/>.
    /// </summary>
    public class EncodedVideoSourceFeedback
    {
        /// <summary>
        /// True if a keyframe was requested. Producers should emit a keyframe
        /// at the next opportunity.
        /// </summary>
        public bool KeyframeRequested { get; }

        /// <summary>
        /// Latest rate-control suggestion, or null if none was reported.
        /// </summary>
        public EncodedRateControl? RateControl { get; }

        /// <summary>
        /// Each TakeFeedback call builds a new instance. It is a snapshot, so later requests appear
        /// only in a later call.
        /// </summary>
        internal EncodedVideoSourceFeedback(bool keyframeRequested, EncodedRateControl? rateControl)
        {
            KeyframeRequested = keyframeRequested;
            RateControl = rateControl;
        }
    }
}
