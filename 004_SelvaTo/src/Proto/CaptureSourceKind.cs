#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {
#region Enums
public enum CaptureSourceKind {
  /// <summary>
  /// Pixel is zero and so the default: a message that never sets the kind reads as pixel capture.
  /// </summary>
  [pbr::OriginalName("CAPTURE_SOURCE_PIXEL")] CaptureSourcePixel = 0,
  [pbr::OriginalName("CAPTURE_SOURCE_ENCODED")] CaptureSourceEncoded = 1,
}

#endregion
}


#pragma warning restore 1591, 0612, 3021, 8981
#endregion Designer generated code
