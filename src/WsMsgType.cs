using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Enums
/// <summary>
/// Top-level kind of a message; 0 (unset) means command.
/// </summary>
public enum WsMsgType {
  /// <summary>
  /// Command type
  /// </summary>
  [pbr::OriginalName("CmdType")] CmdType = 0, [pbr::OriginalName("DataType")] DataType = 1, 
}
#endregion
