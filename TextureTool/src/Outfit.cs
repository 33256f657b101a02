using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

internal static partial class Outfit {
  const string BodyJoints = @"^(AS_.*|N_ALL|HIPSBONE|HIPS|SPINE\d*|NECK\d*|HEAD|(LEFT|RIGHT)(SHOULDER|ARM|FOREARM|HAND|UPLEG|LEG|FOOT|TOEBASE|TOE|ARMROLL|FOREARMROLL|UPLEGROLL|LEGROLL)\d*|(LEFT|RIGHT)HAND(THUMB|INDEX|MIDDLE|RING|PINKY)\d*)$";

  public static Alignment LastAlign;
  static Dictionary<string, float[]> Places;

  /// <summary>For each mesh, the colour texture found through its material textures,
  /// looked up in the folder of <paramref name="file"/>; null when none is found.</summary>
  public static Dictionary<string, string> AutoTextures(FbxModel fbx, string file) {
    string folder = Path.GetDirectoryName(Path.GetFullPath(file));
    var textures = new Dictionary<string, string>();
    foreach (FbxModel.Mesh m in fbx.Meshes) {
      string tex = null;
      // Stops at the first material texture that yields a colour texture; MatTex may be shorter
      // than MatTexAll, so missing entries pass null.
      for (int i = 0; i < m.MatTexAll.Count && tex == null; i++)
        tex = ColourOf(m.MatTexAll[i], i < m.MatTex.Count ? m.MatTex[i] : null, folder);
      // Meshes sharing a name overwrite each other, so the last one wins.
      textures[m.Name] = tex;
    }
    return textures;
  }
}
