using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#pragma warning disable 1591, 0612, 3021, 8981
#region Enums
/// <summary>
/// Scope of a QuerySTA request; unset reads as OnlySr.
/// </summary>
public enum QuerySTAType {
  /// <summary>
  /// SR 
  /// </summary>
  [pbr::OriginalName("OnlySR")] OnlySr = 0,
  /// <summary>
  /// NGS+SR
  /// </summary>
  [pbr::OriginalName("BothSRAndNGS")] BothSrandNgs = 1,
}
#endregion
