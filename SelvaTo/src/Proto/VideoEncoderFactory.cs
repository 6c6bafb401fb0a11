#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {

  #region Enums
  public enum EncodedFrameType {
    /// <summary>
    /// Key is zero, so an unset frame type reads as a key frame.
    /// </summary>
    [pbr::OriginalName("ENCODED_FRAME_KEY")] EncodedFrameKey = 0,
    [pbr::OriginalName("ENCODED_FRAME_DELTA")] EncodedFrameDelta = 1,
  }

  /// <summary>
  /// https://w3c.github.io/webrtc-pc/#rtcdegradationpreference
  /// </summary>
  public enum DegradationPreference {
    [pbr::OriginalName("DEGRADATION_PREFERENCE_BALANCED")] Balanced = 0,
    [pbr::OriginalName("DEGRADATION_PREFERENCE_MAINTAIN_FRAMERATE")] MaintainFramerate = 1,
    [pbr::OriginalName("DEGRADATION_PREFERENCE_MAINTAIN_RESOLUTION")] MaintainResolution = 2,
    /// <summary>
    /// The wire carries this number, not the name, so it must stay 4; 3 has no name here.
    /// 4 is not 1|2, which is 3. These are plain wire values, not flags, so never build this one by
    /// OR-ing the other two.
    /// </summary>
    [pbr::OriginalName("DEGRADATION_PREFERENCE_MAINTAIN_FRAMERATE_AND_RESOLUTION")] MaintainFramerateAndResolution = 4,
  }

  #endregion

}

#endregion Designer generated code
