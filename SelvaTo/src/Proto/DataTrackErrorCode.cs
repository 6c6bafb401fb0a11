#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {

  #region Enums
  /// <summary>
  /// Canonical error kinds across Swift and Rust data track SDKs.
  /// A decoded code may be a number outside this list, so a switch over it needs a default branch.
  /// </summary>
  public enum DataTrackErrorCode {
    /// <summary>
    /// An unclassified error occurred
    /// Unknown is zero, so a message with no code set reads as Unknown, not as a specific failure.
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_UNKNOWN")] Unknown = 0,
    /// <summary>
    /// A native handle was invalid or already disposed
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_INVALID_HANDLE")] InvalidHandle = 1,
    /// <summary>
    /// A track with the same name was already published by this participant
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_DUPLICATE_TRACK_NAME")] DuplicateTrackName = 2,
    /// <summary>
    /// The local data track has been unpublished and can no longer push frames
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_TRACK_UNPUBLISHED")] TrackUnpublished = 3,
    /// <summary>
    /// The publisher's frame buffer was full and the frame was dropped
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_BUFFER_FULL")] BufferFull = 4,
    /// <summary>
    /// The track subscription was closed before the operation could complete
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_SUBSCRIPTION_CLOSED")] SubscriptionClosed = 5,
    /// <summary>
    /// The operation was cancelled before it could complete
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_CANCELLED")] Cancelled = 6,
    /// <summary>
    /// A protocol-level error was encountered during negotiation or communication
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_PROTOCOL_ERROR")] ProtocolError = 7,
    /// <summary>
    /// An internal error occurred (async machinery, serialization, etc.)
    /// </summary>
    [pbr::OriginalName("DATA_TRACK_ERROR_CODE_INTERNAL")] Internal = 8,
  }

  #endregion

}

#endregion Designer generated code
