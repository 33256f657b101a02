/*
 * Finds paired packs in CPK archives: each ".2DV" file is matched with a same-named ".2DP" in its
 * directory, both are read and passed to Pack2D.Load, and each successful load is yielded lazily
 * as a PackRef. An optional case-insensitive substring filter on "dir/name" limits which pairs are
 * read.
 */
using System;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Linq;

internal static partial class Program {
 /// <summary>
 /// Matches only at the end of the name, ignoring case, so "a.PNG" passes.
 /// </summary>
 static bool Img(string f){return Regex.IsMatch(f,@"\.(png|jpg|jpeg|dds|bmp|tga)$",RegexOptions.IgnoreCase);}
 static string VExt="2DV",PExt="2DP";
 internal static Dictionary<string,byte[]> AnimHookDone=new Dictionary<string,byte[]>();
 internal static Dictionary<string,Tuple<int,int>> HitWindows=new Dictionary<string,Tuple<int,int>>(StringComparer.OrdinalIgnoreCase);
 internal static Dictionary<string,byte[]> SwapSource=new Dictionary<string,byte[]>();
 static IEnumerable<PackRef> AllPacks(Cpk[] cpks,string filter){
  foreach(Cpk cpk in cpks){
   // Keys by path ignoring case; two paths differing only in case make ToDictionary throw.
   var dic=cpk.Files.ToDictionary(f=>f.Path,f=>f,StringComparer.OrdinalIgnoreCase);
   foreach(var f in cpk.Files){
    if(!f.Name.EndsWith("."+VExt,StringComparison.OrdinalIgnoreCase))continue;
    // Strips "." plus VExt, so "hero.2DV" gives "hero".
    string baseN=f.Name.Substring(0,f.Name.Length-("."+VExt).Length);
    // Filtering before reading avoids loading excluded packs.
    if(filter!=null&&!PackMatch(f.Dir,baseN,filter))continue;
    CpkEntry fp;
    // A ".2DV" with no matching ".2DP" is skipped without a message.
    if(!dic.TryGetValue(f.Dir+"/"+baseN+"."+PExt,out fp))continue;
    Pack2D pk=null;
    // A load error is printed and leaves pk null, so that pair is skipped.
    try{pk=Pack2D.Load(baseN,cpk.Read(f),cpk.Read(fp));}
    catch(Exception ex){Console.WriteLine("  pulei "+baseN+": "+ex.Message);}
    if(pk==null)continue;
    yield return new PackRef{Dir=f.Dir,VName=f.Name,PName=fp.Name,Pack=pk};
   }
  }
 }
 // Program.Packs walks AllPacks one CPK at a time and filters by the same test.
 static class EmbeddedPacks{internal static IEnumerable<PackRef> List(Cpk cpk){return AllPacks(new[]{cpk},null);}}
 static bool Filter(PackRef pk,string filter){return PackMatch(pk.Dir,pk.Pack.Name,filter);}
 /// <summary>
 /// Dir "ui" and name "hero" match filter "HERO".
 /// </summary>
 static bool PackMatch(string dir,string name,string filter){return (dir+"/"+name).IndexOf(filter,StringComparison.OrdinalIgnoreCase)>=0;}
}
