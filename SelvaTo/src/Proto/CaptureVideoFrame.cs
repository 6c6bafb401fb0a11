#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {

  #region Enums
  /// <summary>
  /// Wire kind used by a Create*Source and matching Capture* call.
  /// </summary>
  public enum CaptureSourceKind {
    /// <summary>
    /// Pixel is zero and so the default: a message that never sets the kind reads as pixel capture.
    /// </summary>
    [pbr::OriginalName("CAPTURE_SOURCE_PIXEL")] CaptureSourcePixel = 0,
    [pbr::OriginalName("CAPTURE_SOURCE_ENCODED")] CaptureSourceEncoded = 1,
  }

  /// <summary>
  /// Why a worker pipeline closed.
  /// </summary>
  public enum CaptureExit {
    /// <summary>
    /// Stopped is zero, so it is also default(CaptureExit) and what a message without this field
    /// reads as: an exit reason left unset reads as Stopped, not end of stream.
    /// </summary>
    [pbr::OriginalName("CAPTURE_EXIT_STOPPED")] Stopped = 0,
    [pbr::OriginalName("CAPTURE_EXIT_END_OF_STREAM")] EndOfStream = 1,
  }

  /// <summary>
  /// Reason for a per-frame drop.
  /// The numbers are the wire values and OriginalName gives the JSON name, so members can be renamed
  /// but never renumbered.
  /// </summary>
  public enum CaptureErrorKind {
    /// <summary>
    /// Inner source push failed.
    /// </summary>
    [pbr::OriginalName("CAPTURE_ERROR_KIND_SOURCE")] Source = 0,
    /// <summary>
    /// Underlying `NativeVideoSource::capture_frame` failed.
    /// </summary>
    [pbr::OriginalName("CAPTURE_ERROR_KIND_RTC")] Rtc = 1,
    /// <summary>
    /// Encode worker panicked / is shutting down (CaptureError::Panicked).
    /// Intra-closure drops (nothing to encode) surface as Ok before this.
    /// </summary>
    [pbr::OriginalName("CAPTURE_ERROR_KIND_PANICKED")] Panicked = 2,
  }

  #endregion

}

#endregion Designer generated code
