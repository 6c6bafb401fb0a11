#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace SelvaTo.Proto {
#region Enums
public enum CaptureExit {
  /// <summary>
  /// Stopped is zero, so it is also default(CaptureExit) and what a message without this field
  /// reads as.
  /// </summary>
  [pbr::OriginalName("CAPTURE_EXIT_STOPPED")] Stopped = 0,
  [pbr::OriginalName("CAPTURE_EXIT_END_OF_STREAM")] EndOfStream = 1,
}

#endregion
}


#pragma warning restore 1591, 0612, 3021, 8981
#endregion Designer generated code
