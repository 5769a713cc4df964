using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Enums
/// <summary>
/// Protobuf enum; the OriginalName attributes keep the .proto names such as QuerySTA.
/// </summary>
public enum CtlCmdType {
  /// <summary>
  /// Query recording info of the session
  /// </summary>
  [pbr::OriginalName("QuerySTA")] QuerySta = 0,
}
#endregion
