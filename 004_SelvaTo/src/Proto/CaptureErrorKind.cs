#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {
#region Enums
/// <summary>
/// The numbers are the wire values and OriginalName gives the JSON name, so members can be renamed
/// but never renumbered.
/// </summary>
public enum CaptureErrorKind {
  [pbr::OriginalName("CAPTURE_ERROR_KIND_SOURCE")] Source = 0,
  [pbr::OriginalName("CAPTURE_ERROR_KIND_RTC")] Rtc = 1,
  [pbr::OriginalName("CAPTURE_ERROR_KIND_PANICKED")] Panicked = 2,
}

#endregion
}


#pragma warning restore 1591, 0612, 3021, 8981
#endregion Designer generated code
