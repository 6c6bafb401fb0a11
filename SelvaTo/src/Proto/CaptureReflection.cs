#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace SelvaTo.Proto {

  /// <summary>Holder for reflection information generated from capture.proto</summary>
  public static class CaptureReflection {

    #region Descriptor
    /// <summary>File descriptor for capture.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The CLR runs the static constructor before any static member is read, so this getter
      // returns the already built descriptor. If construction threw, every access raises
      // TypeInitializationException instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, inside the static constructor, and never written afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this initializer once, guarded so concurrent first accesses still see a
    /// single descriptor instance. Any exception here makes the whole type unusable for the life of
    /// the process.
    /// </summary>
    static CaptureReflection() {
      // The string pieces are joined in order into one base64 payload holding the serialized
      // descriptor, so reordering or editing any piece corrupts it. A malformed payload throws
      // FormatException from FromBase64String, which surfaces as a type initialization failure.
      // The payload must stay consistent with the type table below, because both describe the same
      // messages.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cg1jYXB0dXJlLnByb3RvEg1saXZla2l0LnByb3RvGgxoYW5kbGUucHJvdG8a",
            "CnJvb20ucHJvdG8aEXZpZGVvX2ZyYW1lLnByb3RvImwKFEdzdHJlYW1lclJh",
            "dGVDb250cm9sEg8KB2VsZW1lbnQYASACKAkSEAoIcHJvcGVydHkYAiACKAkS",
            "MQoEdW5pdBgDIAIoDjIjLmxpdmVraXQucHJvdG8uR3N0cmVhbWVyQml0cmF0",
            "ZVVuaXQizQEKGkdzdHJlYW1lclZpZGVvU291cmNlQ29uZmlnEhAKCHBpcGVs",
            "aW5lGAEgAigJEigKBWNvZGVjGAIgASgOMhkubGl2ZWtpdC5wcm90by5WaWRl",
            "b0NvZGVjEjgKCnJlc29sdXRpb24YAyABKAsyJC5saXZla2l0LnByb3RvLlZp",
            "ZGVvU291cmNlUmVzb2x1dGlvbhI5CgxyYXRlX2NvbnRyb2wYBCABKAsyIy5s",
            "aXZla2l0LnByb3RvLkdzdHJlYW1lclJhdGVDb250cm9sIpQBChhQYXR0ZXJu",
            "VmlkZW9Tb3VyY2VDb25maWcSOAoKcmVzb2x1dGlvbhgBIAIoCzIkLmxpdmVr",
            "aXQucHJvdG8uVmlkZW9Tb3VyY2VSZXNvbHV0aW9uEhUKDWZyYW1lcmF0ZV9m",
            "cHMYAiACKA0SJwoHcGF0dGVybhgDIAIoDjIWLmxpdmVraXQucHJvdG8uUGF0",
            "dGVybiJpChZDbG9ja1ZpZGVvU291cmNlQ29uZmlnEjgKCnJlc29sdXRpb24Y",
            "ASACKAsyJC5saXZla2l0LnByb3RvLlZpZGVvU291cmNlUmVzb2x1dGlvbhIV",
            "Cg1mcmFtZXJhdGVfZnBzGAIgAigNIqcCChFDYXB0dXJlU291cmNlSW5mbxIu",
            "CgRraW5kGAEgAigOMiAubGl2ZWtpdC5wcm90by5DYXB0dXJlU291cmNlS2lu",
            "ZBI4CgpyZXNvbHV0aW9uGAIgAigLMiQubGl2ZWtpdC5wcm90by5WaWRlb1Nv",
            "dXJjZVJlc29sdXRpb24SKAoFY29kZWMYAyABKA4yGS5saXZla2l0LnByb3Rv",
            "LlZpZGVvQ29kZWMSRwobcmVjb21tZW5kZWRfcHVibGlzaF9vcHRpb25zGAQg",
            "AigLMiIubGl2ZWtpdC5wcm90by5UcmFja1B1Ymxpc2hPcHRpb25zEjUKDHZp",
            "ZGVvX3NvdXJjZRgFIAIoCzIfLmxpdmVraXQucHJvdG8uT3duZWRWaWRlb1Nv",
            "dXJjZSJzChJPd25lZENhcHR1cmVTb3VyY2USLQoGaGFuZGxlGAEgAigLMh0u",
            "bGl2ZWtpdC5wcm90by5GZmlPd25lZEhhbmRsZRIuCgRpbmZvGAIgAigLMiAu",
            "bGl2ZWtpdC5wcm90by5DYXB0dXJlU291cmNlSW5mbyLxAQoXTmV3Q2FwdHVy",
            "ZVNvdXJjZVJlcXVlc3QSPgoJZ3N0cmVhbWVyGAEgASgLMikubGl2ZWtpdC5w",
            "cm90by5Hc3RyZWFtZXJWaWRlb1NvdXJjZUNvbmZpZ0gAEjoKB3BhdHRlcm4Y",
            "AiABKAsyJy5saXZla2l0LnByb3RvLlBhdHRlcm5WaWRlb1NvdXJjZUNvbmZp",
            "Z0gAEjYKBWNsb2NrGAUgASgLMiUubGl2ZWtpdC5wcm90by5DbG9ja1ZpZGVv",
            "U291cmNlQ29uZmlnSAASGAoQcmVxdWVzdF9hc3luY19pZBgDIAEoBEIICgZj",
            "b25maWciLAoYTmV3Q2FwdHVyZVNvdXJjZVJlc3BvbnNlEhAKCGFzeW5jX2lk",
            "GAEgAigEIn0KGE5ld0NhcHR1cmVTb3VyY2VDYWxsYmFjaxIQCghhc3luY19p",
            "ZBgBIAIoBBIPCgVlcnJvchgCIAEoCUgAEjMKBnNvdXJjZRgDIAEoCzIhLmxp",
            "dmVraXQucHJvdG8uT3duZWRDYXB0dXJlU291cmNlSABCCQoHbWVzc2FnZSIt",
            "ChNTdGFydENhcHR1cmVSZXF1ZXN0EhYKDmNhcHR1cmVfaGFuZGxlGAEgAigE",
            "IiUKFFN0YXJ0Q2FwdHVyZVJlc3BvbnNlEg0KBWVycm9yGAEgASgJIiwKElN0",
            "b3BDYXB0dXJlUmVxdWVzdBIWCg5jYXB0dXJlX2hhbmRsZRgBIAIoBCIkChNT",
            "dG9wQ2FwdHVyZVJlc3BvbnNlEg0KBWVycm9yGAEgASgJIkYKEkpvaW5DYXB0",
            "dXJlUmVxdWVzdBIWCg5jYXB0dXJlX2hhbmRsZRgBIAIoBBIYChByZXF1ZXN0",
            "X2FzeW5jX2lkGAIgASgEIicKE0pvaW5DYXB0dXJlUmVzcG9uc2USEAoIYXN5",
            "bmNfaWQYASACKAQiVAoPQ2FwdHVyZUZpbmlzaGVkEhcKD2ZyYW1lc19jYXB0",
            "dXJlZBgBIAIoBBIoCgRleGl0GAIgAigOMhoubGl2ZWtpdC5wcm90by5DYXB0",
            "dXJlRXhpdCJMCgxDYXB0dXJlRXJyb3ISDQoFZXJyb3IYASACKAkSLQoEa2lu",
            "ZBgCIAIoDjIfLmxpdmVraXQucHJvdG8uQ2FwdHVyZUVycm9yS2luZCKUAQoT",
            "Sm9pbkNhcHR1cmVDYWxsYmFjaxIQCghhc3luY19pZBgBIAIoBBIyCghmaW5p",
            "c2hlZBgCIAEoCzIeLmxpdmVraXQucHJvdG8uQ2FwdHVyZUZpbmlzaGVkSAAS",
            "LAoFZXJyb3IYAyABKAsyGy5saXZla2l0LnByb3RvLkNhcHR1cmVFcnJvckgA",
            "QgkKB21lc3NhZ2UqVwoUR3N0cmVhbWVyQml0cmF0ZVVuaXQSHgoaR1NUUkVB",
            "TUVSX0JJVFJBVEVfVU5JVF9CUFMQABIfChtHU1RSRUFNRVJfQklUUkFURV9V",
            "TklUX0tCUFMQASoxCgdQYXR0ZXJuEhQKEFBBVFRFUk5fR1JBRElFTlQQABIQ",
            "CgxQQVRURVJOX0xPR08QASpJChFDYXB0dXJlU291cmNlS2luZBIYChRDQVBU",
            "VVJFX1NPVVJDRV9QSVhFTBAAEhoKFkNBUFRVUkVfU09VUkNFX0VOQ09ERUQQ",
            "ASpHCgtDYXB0dXJlRXhpdBIYChRDQVBUVVJFX0VYSVRfU1RPUFBFRBAAEh4K",
            "GkNBUFRVUkVfRVhJVF9FTkRfT0ZfU1RSRUFNEAEqbgoQQ2FwdHVyZUVycm9y",
            "S2luZBIdChlDQVBUVVJFX0VSUk9SX0tJTkRfU09VUkNFEAASGgoWQ0FQVFVS",
            "RV9FUlJPUl9LSU5EX1JUQxABEh8KG0NBUFRVUkVfRVJST1JfS0lORF9QQU5J",
            "Q0tFRBACQhCqAg1MaXZlS2l0LlByb3Rv"));
      // Reading the three dependency Descriptor properties runs their static constructors first,
      // so dependencies are built before this file. The first GeneratedClrTypeInfo lists the
      // top-level enums, passes null for extensions, and then lists the messages. Messages are
      // matched to the descriptor's message definitions by position, so adding or reordering an
      // entry without matching the payload breaks reflection. Each message entry gives the type,
      // its static parser, property names in field order, and oneof names, with null for
      // extensions, nested enums and nested types. Only three entries declare a oneof:
      // NewCaptureSourceRequest with Config, and NewCaptureSourceCallback and JoinCaptureCallback,
      // each with Message.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::SelvaTo.Proto.HandleReflection.Descriptor, global::SelvaTo.Proto.RoomReflection.Descriptor, global::SelvaTo.Proto.VideoFrameReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::SelvaTo.Proto.GstreamerBitrateUnit), typeof(global::SelvaTo.Proto.Pattern), typeof(global::SelvaTo.Proto.CaptureSourceKind), typeof(global::SelvaTo.Proto.CaptureExit), typeof(global::SelvaTo.Proto.CaptureErrorKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.GstreamerRateControl), global::SelvaTo.Proto.GstreamerRateControl.Parser, new[]{ "Element", "Property", "Unit" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.GstreamerVideoSourceConfig), global::SelvaTo.Proto.GstreamerVideoSourceConfig.Parser, new[]{ "Pipeline", "Codec", "Resolution", "RateControl" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.PatternVideoSourceConfig), global::SelvaTo.Proto.PatternVideoSourceConfig.Parser, new[]{ "Resolution", "FramerateFps", "Pattern" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.ClockVideoSourceConfig), global::SelvaTo.Proto.ClockVideoSourceConfig.Parser, new[]{ "Resolution", "FramerateFps" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.CaptureSourceInfo), global::SelvaTo.Proto.CaptureSourceInfo.Parser, new[]{ "Kind", "Resolution", "Codec", "RecommendedPublishOptions", "VideoSource" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.OwnedCaptureSource), global::SelvaTo.Proto.OwnedCaptureSource.Parser, new[]{ "Handle", "Info" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.NewCaptureSourceRequest), global::SelvaTo.Proto.NewCaptureSourceRequest.Parser, new[]{ "Gstreamer", "Pattern", "Clock", "RequestAsyncId" }, new[]{ "Config" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.NewCaptureSourceResponse), global::SelvaTo.Proto.NewCaptureSourceResponse.Parser, new[]{ "AsyncId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.NewCaptureSourceCallback), global::SelvaTo.Proto.NewCaptureSourceCallback.Parser, new[]{ "AsyncId", "Error", "Source" }, new[]{ "Message" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.StartCaptureRequest), global::SelvaTo.Proto.StartCaptureRequest.Parser, new[]{ "CaptureHandle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.StartCaptureResponse), global::SelvaTo.Proto.StartCaptureResponse.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.StopCaptureRequest), global::SelvaTo.Proto.StopCaptureRequest.Parser, new[]{ "CaptureHandle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.StopCaptureResponse), global::SelvaTo.Proto.StopCaptureResponse.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.JoinCaptureRequest), global::SelvaTo.Proto.JoinCaptureRequest.Parser, new[]{ "CaptureHandle", "RequestAsyncId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.JoinCaptureResponse), global::SelvaTo.Proto.JoinCaptureResponse.Parser, new[]{ "AsyncId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.CaptureFinished), global::SelvaTo.Proto.CaptureFinished.Parser, new[]{ "FramesCaptured", "Exit" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.CaptureError), global::SelvaTo.Proto.CaptureError.Parser, new[]{ "Error", "Kind" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::SelvaTo.Proto.JoinCaptureCallback), global::SelvaTo.Proto.JoinCaptureCallback.Parser, new[]{ "AsyncId", "Finished", "Error" }, new[]{ "Message" }, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
