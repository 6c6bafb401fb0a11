#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {
#region Enums
/// <summary>
/// A decoded code may be a number outside this list, so a switch over it needs a default branch.
/// </summary>
public enum DataTrackErrorCode {
  /// <summary>
  /// Unknown is zero, so a message with no code set reads as Unknown, not as a specific failure.
  /// </summary>
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_UNKNOWN")] Unknown = 0,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_INVALID_HANDLE")] InvalidHandle = 1,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_DUPLICATE_TRACK_NAME")] DuplicateTrackName = 2,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_TRACK_UNPUBLISHED")] TrackUnpublished = 3,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_BUFFER_FULL")] BufferFull = 4,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_SUBSCRIPTION_CLOSED")] SubscriptionClosed = 5,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_CANCELLED")] Cancelled = 6,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_PROTOCOL_ERROR")] ProtocolError = 7,
  [pbr::OriginalName("DATA_TRACK_ERROR_CODE_INTERNAL")] Internal = 8,
}

#endregion
}


#pragma warning restore 1591, 0612, 3021, 8981
#endregion Designer generated code
