using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Enums
/// <summary>
/// Protobuf enum for message kinds; the numeric values go on the wire, so do not renumber them.
/// </summary>
public enum MsgType {
  /// <summary>
  /// Filehead is 0, so a header with the type unset reads as Filehead.
  /// </summary>
  [pbr::OriginalName("FILEHEAD")] Filehead = 0, [pbr::OriginalName("STARTMETADATA")] Startmetadata = 1, [pbr::OriginalName("LOGINMETADATA")] Loginmetadata = 2, [pbr::OriginalName("ENDMETADATA")] Endmetadata = 3, [pbr::OriginalName("SRGRAPHICSDATA")] Srgraphicsdata = 4, 
}
#endregion
