/*
 * Builds mod files that replace game models inside cpk archives. Swap writes a target's MDV/MDP
 * from a source model, with the MDV retargeted onto the target skeleton and the MDP remapped
 * through a bone map. ImportObj writes OBJ vertex positions back into an MDP, and OwnAnimations
 * moves matching animations between MDVs. Outputs go under modDir\SWAP, and swap.txt lists table
 * patches for Size, Extract Size and, when moved, FileOffset, plus each file's cpk offset, size
 * and path. Swap and ServeFile send a file that outgrows its slot to the cpk tail, and the tail
 * map keeps later files from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

static partial class Program {
  // anima com as animacoes de outro MDV: cada animacao do alvo casa com a da origem pelo nome (depois do '_')
  // e e convertida para o esqueleto do alvo; ataques sao alinhados pelo meio da janela de dano
  internal static byte[] OwnAnimations(byte[] target, byte[] source, string tName, string sName) {
    // Reset first so a failed or early-returning call reports zero converted animations.
    LastOwnAnims = 0;
    try {
      var outer=KpkItems(target,0,target.Length); var ins=KpkItems(source,0,source.Length);
      // Item 2 of each outer KPK holds the inner list with skeleton and animations; without it the
      // target is returned unchanged.
      if(outer==null||ins==null||outer.Length<3||ins.Length<3||outer[2]==null||ins[2]==null) return target;
      var gameSub=KpkItems(outer[2],0,outer[2].Length); var srcSub=KpkItems(ins[2],0,ins[2].Length);
      // The skeleton is the first item longer than 68 bytes that starts with CJF.
      Func<byte[][],byte[]> cjfOf=l=>l.FirstOrDefault(x=>x!=null&&x.Length>68&&x[0]=='C'&&x[1]=='J'&&x[2]=='F');
      Skeleton gameSk=Skeleton.Read(cjfOf(gameSub)), srcSk=Skeleton.Read(cjfOf(srcSub)); if(gameSk==null||srcSk==null) return target;
      // The animation pack is the first inner item whose first four bytes read KPKy.
      int gameAnimIdx=Array.FindIndex(gameSub,x=>x!=null&&x.Length>8&&Encoding.ASCII.GetString(x,0,4)=="KPKy");
      int srcAnimIdx=Array.FindIndex(srcSub,x=>x!=null&&x.Length>8&&Encoding.ASCII.GetString(x,0,4)=="KPKy"); if(gameAnimIdx<0||srcAnimIdx<0) return target;
      var gameAnims=KpkItems(gameSub[gameAnimIdx],0,gameSub[gameAnimIdx].Length); var src=KpkItems(srcSub[srcAnimIdx],0,srcSub[srcAnimIdx].Length);
      var srcMot=new Dictionary<string,Motion>(StringComparer.OrdinalIgnoreCase);
      // Source motions are keyed by the text after the first underscore, ignoring case; names with
      // no underscore or a leading one are dropped, and a later duplicate overwrites an earlier
      // one.
      foreach(var b in src){ var m=Motion.Read(b); var u=m==null?-1:m.Name.IndexOf('_'); if(u>0) srcMot[m.Name.Substring(u+1)]=m; }
      // Aliases let a target motion without a same-named source reuse another source motion, e.g.
      // at_magic^slash_03 takes the source at_magic^c01_01.
      var alias=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){
        {"at_magic^spear^s_01","at_magic^c03^s_01"},{"at_magic^spear^lo_01","at_magic^c03^lo_01"},
        {"at_magic^spear^e_01","at_magic^c03^e_01"},{"at_magic^spear^step_01","at_magic^c01_01"},
        {"at_magic^hand^s_01","at_magic^c04^s_01"},{"at_magic^hand^lo_01","at_magic^c04^lo_10"},{"at_magic^hand^e_01","at_magic^c04^e_01"},{"at_magic^hand^step_01","at_magic^c02_01"},
        {"at_magic^slash_01","at_magic^c01_01"},{"at_magic^slash_02","at_magic^c02_01"},{"at_magic^slash_03","at_magic^c01_01"},{"at_magic^slash_04","at_magic^c02_01"},
        {"at_magic^slash^s_01","at_magic^c01_01"},{"at_magic^slash^e_01","at_magic^c02_01"}
      };
      string mp=Environment.GetEnvironmentVariable("NT_ANIM_MAP");
      // NT_ANIM_MAP adds or overrides aliases as a=b pairs split by ';'; pairs without exactly one
      // '=' or with an empty left side are ignored.
      if(!string.IsNullOrEmpty(mp)) foreach(var kv in mp.Split(';')){ var u=kv.Split('='); if(u.Length==2&&u[0].Trim().Length>0) alias[u[0].Trim()]=u[1].Trim(); }
      // An alias applies only when the source lacks that name itself but has the aliased one.
      foreach(var kv in alias) if(!srcMot.ContainsKey(kv.Key)){ Motion m; if(srcMot.TryGetValue(kv.Value,out m)) srcMot[kv.Key]=m; }
      // origem com duas espadas que golpeiam juntas: a do jogo (RIGHTWEAPON) segue a que golpeia
      bool dualSrc=DualWield(srcSk.Names,gameSk.Names);
      if(dualSrc) Console.WriteLine("   duas espadas: a do jogo (RIGHTWEAPON) segue a que golpeia; as da origem ficam nas maos");
      int n=0; int inBytes=0,outBytes=0;
      for(int i=0;i<gameAnims.Length;i++){
        var gm=Motion.Read(gameAnims[i]); int u=gm==null?-1:gm.Name.IndexOf('_');
        // Motions whose suffix starts with add_ are never replaced.
        if(u>0&&srcMot.TryGetValue(gm.Name.Substring(u+1),out var sm)&&!gm.Name.Substring(u+1).StartsWith("add_",StringComparison.OrdinalIgnoreCase)){
          bool atk=gm.Name.Substring(u+1).StartsWith("at_",StringComparison.OrdinalIgnoreCase);
          // For attacks with a known hit window the anchor is its middle frame, e.g. window 10..16
          // gives 13; otherwise -1.
          int hitFrame=(atk&&HitWindows.TryGetValue(gm.Name.Substring(u+1),out var hw))?(hw.Item1+hw.Item2)/2:-1;
          // Non-attacks get a null warp, so only attacks are retimed around the hit frame.
          int rc; byte[] retimed=Anim.Convert(gameAnims[i],gameSk,gm,srcSk,sm,atk?Anim.AttackWarp(gameSk,gm,srcSk,sm,hitFrame):null,dualSrc,out rc);
          inBytes+=gameAnims[i].Length; outBytes+=retimed.Length; gameAnims[i]=retimed; n++;
        }
      }
      LastOwnAnims=n; Console.WriteLine("   animacoes proprias: "+n+" de "+gameAnims.Length+" ("+inBytes/1024+" -> "+outBytes/1024+" KB)");
      if(n==0) return target; // nenhuma animacao casou: fica o original
      // Repacked from the inside out, since each KPK holds its children's bytes.
      gameSub[gameAnimIdx]=Kpk(gameAnims); outer[2]=Kpk(gameSub); return Kpk(outer);
    } catch(Exception ex){ Console.WriteLine("   animacoes proprias: erro "+ex.Message); return target; }
  }
  // fonte do cpk - a copia da origem quando o arquivo do jogo e de uma variante
  static byte[] Src(Cpk c,CpkEntry e){ byte[] s; return SwapSource.TryGetValue(e.Path.ToUpperInvariant(),out s)?s:c.Read(e); }
  // swap por arquivo do monstro alvo. cada entrada troca MDV e MDP juntos (o MDV e o esqueleto). entradas: alvo=fonte[,alvo=fonte...]
  internal static string Swap(Cpk[] cpks,string pairs,string modDir,string dirName){
    var log=new StringBuilder(); Action< string> Log=s=>{Console.WriteLine(s);log.AppendLine(s);};
    LoadHitWindows(cpks);
    var lines=new List<string>(); var tail=new Dictionary<string,long>();
    // Each comma-separated entry is target=source: ts[0] is the target, ts[1] the source.
    foreach(var pair in pairs.Split(',')){ var ts=pair.Split('=');
      // acha qual cpk tem o alvo; o primeiro que tiver encerra a entrada
      foreach(var c in cpks){ bool found=false, anySwapped=false; byte[] swappedMdv=null; string swappedMdvPath=null;
      // MDV runs before MDP because the MDP step needs anySwapped and the MDV bytes from the same
      // cpk.
      foreach(var ext in new[]{".MDV",".MDP"}){
        // If several entries match a name, the last one wins.
        CpkEntry tm=null, sm=null; foreach(var x in c.Files){ if(string.Equals(x.Path,dirName+"/"+ts[0]+ext,StringComparison.OrdinalIgnoreCase))tm=x; if(string.Equals(x.Path,dirName+"/"+ts[1]+ext,StringComparison.OrdinalIgnoreCase))sm=x; }
        if(tm==null||sm==null)continue; found=true;
        Directory.CreateDirectory(Path.Combine(modDir,"SWAP"));
        string rel="SWAP\\"+ts[1]+ext;
        // fonte pela copia da origem quando o arquivo do jogo e de uma variante
        byte[] body=SwapSource.ContainsKey(sm.Path.ToUpperInvariant())?SwapSource[sm.Path.ToUpperInvariant()]:c.ReadRaw(sm);
        // Sizes come from the source entry, except that a SwapSource copy uses its own length for
        // both.
        long nsz=sm.Size,nex=sm.ExtractSize; if(SwapSource.ContainsKey(sm.Path.ToUpperInvariant())){ nsz=nex=body.Length; }
        byte[] swapped=(ext==".MDV")?BodySwapMdv(Retargeted(c.Read(tm),Src(c,sm),ts),Src(c,sm)):null;
        anySwapped|=swapped!=null;
        // The MDP is rebuilt only after a swapped MDV and when target and source differ; if no
        // bone map comes back the raw source MDP is kept.
        if(ext==".MDP"){ if(anySwapped&&!string.Equals(ts[0],ts[1],StringComparison.OrdinalIgnoreCase)){ CpkEntry targetEntry=c.Files.FirstOrDefault(x=>string.Equals(x.Path,dirName+"/"+ts[0]+".MDV",StringComparison.OrdinalIgnoreCase)), sourceEntry=c.Files.FirstOrDefault(x=>string.Equals(x.Path,dirName+"/"+ts[1]+".MDV",StringComparison.OrdinalIgnoreCase)); if(targetEntry!=null&&sourceEntry!=null){ var sMdv=Src(c,sourceEntry); int[] map=BoneMap(sMdv,Retargeted(c.Read(targetEntry),sMdv,ts),out var shift); if(map!=null) swapped=BodySwapMdp(sMdv,Src(c,sm),map,shift);
          // The MDP is fitted to the game MDP's capacity, read at offset 16 of an LZO container or
          // else its length; new fitted bytes are repacked if the result was packed, and the MDV
          // file written earlier is rewritten from swappedMdv.
          if(swapped!=null&&swappedMdv!=null){ var gameMdp=c.Read(tm); int cap=Lzo.IsContainer(gameMdp)?(int)Be.U32(gameMdp,16):gameMdp.Length; var plain=Lzo.IsContainer(swapped)?Lzo.Unpack(swapped):swapped; var fitted=FitMdp(swappedMdv,plain,cap,Log); if(!ReferenceEquals(fitted,plain)){ swapped=Lzo.IsContainer(swapped)?Lzo.Pack(fitted,swapped):fitted; File.WriteAllBytes(swappedMdvPath,swappedMdv); } } } } }
        // A rebuilt file is named source-EM-target and uses its own length for both sizes.
        if(swapped!=null){ body=swapped; nsz=nex=swapped.Length; rel="SWAP\\"+ts[1]+"-EM-"+ts[0]+ext; }
        File.WriteAllBytes(Path.Combine(modDir,rel),body);
        if(ext==".MDV"&&swapped!=null){ swappedMdv=body; swappedMdvPath=Path.Combine(modDir,rel); }
        string cpkN=c.Name.ToLowerInvariant();
        // fonte maior que o espaco alocado: nao grava sobre os vizinhos - vai para a cauda alinhada a 1 MB
        Int64 off=tm.Offset,fz=tm.Size;
        var patches=new List<Tuple<long,int,long>>{ Tuple.Create(tm.SizeAt,tm.SizeLen,nsz), Tuple.Create(tm.ExtractAt,tm.ExtractLen,nex) };
        // Files that fit keep their original offset; only the size fields are patched.
        if(nsz>tm.Size){
          // Without an offset field the file cannot move, so this extension is skipped after its
          // file was already written.
          if(tm.OffsetAt<0){ Log(ts[0]+ext+": tabela sem FileOffset, pulei"); continue; }
          // The first moved file starts at the cpk length rounded up to 1 MB, e.g. 0x2345678 gives
          // 0x2400000; the next starts after it on a 0x800 boundary, e.g. 0x2400000+0x1234 gives
          // 0x2401800.
          long at; if(!tail.TryGetValue(cpkN,out at)) at=(c.Length+0xFFFFF)&~0xFFFFF;
          off=at;fz=nsz; tail[cpkN]=(at+nsz+0x7FF)&~(long)0x7FF;
          patches.Add(Tuple.Create(tm.OffsetAt,tm.OffsetLen,off-tm.OffsetBase));
        }
        foreach(var p in patches){ if(p.Item1<0||p.Item2<=0) continue; var sb=new StringBuilder();
          // Values are written big-endian in the field width, e.g. 0x1234 in 4 bytes is 00001234;
          // in an encrypted table each byte is XORed with the key byte at its distance from the
          // table start.
          for(int k=0;k<p.Item2;k++){ byte b=(byte)(p.Item3>>(8*(p.Item2-1-k))); byte s=tm.TocEncrypted?(byte)(b^Cpk.Key((int)(p.Item1-tm.TocTableAt)+k)):b; sb.Append(s.ToString("X2")); }
          lines.Add("patch "+cpkN+" "+p.Item1.ToString("X")+" "+sb);
        }
        lines.Add(cpkN+" "+off.ToString("X")+" "+fz.ToString("X")+" "+rel);
        Log(ts[0]+ext+" <- "+ts[1]+ext+(swapped!=null?" (no esqueleto de "+ts[0]+")":"")+"  ("+tm.Size+" -> "+nsz+" bytes)");
      }
      // The first cpk holding the pair ends the entry.
      if(found) break; }
      }
    // swap.txt gets the lines of every entry together.
    File.WriteAllLines(Path.Combine(modDir,"swap.txt"),lines);
    return log.ToString();
  }
  // ---- re-skin por OBJ -----------------------------------------------------
  // le <objDir>\<modelo>_<parte>.obj e grava as posicoes dos vertices (mesmo numero de vertices do jogo) no MDP
  internal static string ImportObj(Cpk[] cpks,string model,string objDir,string modDir){
    var log=new StringBuilder(); Action<string> Log=s=>{Console.WriteLine(s);log.AppendLine(s);};
    LoadHitWindows(cpks);
    // OBJ numbers are parsed with the invariant culture so the decimal point reads the same on any
    // locale.
    var inv=CultureInfo.InvariantCulture;
    foreach(var c in cpks){
      var mdv=c.Files.FirstOrDefault(x=>string.Equals(x.Path,model+".MDV",StringComparison.OrdinalIgnoreCase));
      var mdp=c.Files.FirstOrDefault(x=>string.Equals(x.Path,model+".MDP",StringComparison.OrdinalIgnoreCase));
      if(mdv==null||mdp==null) continue;
      string name=Path.GetFileNameWithoutExtension(mdv.Name);
      var f=MdlFile.Load(name,c.Read(mdv),c.Read(mdp));
      // Edits go to a copy; each part tuple gives name, byte start, vertex count and stride.
      var pix=(byte[])f.Pix.Clone();
      int changed=0,parts=0;
      foreach(var part in f.VertexParts()){
        string obj=Path.Combine(objDir,name+"_"+part.Item1+".obj");
        if(!File.Exists(obj)) continue;
        var verts=new List<float[]>();
        foreach(var line in File.ReadLines(obj)){
          if(!line.StartsWith("v ")) continue;
          var v=line.Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
          if(v.Length>=4) verts.Add(new[]{float.Parse(v[1],inv),float.Parse(v[2],inv),float.Parse(v[3],inv)});
        }
        // Counts must match because positions are written in place at fixed strides.
        if(verts.Count!=part.Item3){ Log("   "+Path.GetFileName(obj)+": "+verts.Count+" vertices, o jogo tem "+part.Item3+" (nao pode adicionar nem apagar vertices) - pulei"); continue; }
        int diff=0;
        for(int r=0;r<verts.Count;r++){ int at=part.Item2+r*part.Item4;
          // Each coordinate is a 4-byte float at start + index*stride + axis*4, overwritten only
          // when it differs by more than 1e-5.
          for(int k=0;k<3;k++) if(Math.Abs(BeF(pix,at+k*4)-verts[r][k])>1e-5f){ PutF(pix,at+k*4,verts[r][k]); diff++; } }
        parts++; changed+=diff>0?1:0;
        Log("   "+Path.GetFileName(obj)+": "+verts.Count+" vertices"+(diff>0?"":" (sem mudanca)"));
      }
      // Only the first cpk holding both files is used.
      if(parts==0){ Log("nenhum OBJ de "+name+" em "+objDir); return log.ToString(); }
      WriteMdpMod(c,mdp,name,pix,modDir,Log);
      Log("("+changed+" de "+parts+" partes mudadas)");
      return log.ToString();
    }
    Log("nao achei "+model);
    return log.ToString();
  }
  static byte[] PackLikeGame(byte[] plain,byte[] gameFile){
    // Plain bytes come back when the game file is not an LZO container, NT_NO_LZO is set, or
    // packing throws.
    if(!Lzo.IsContainer(gameFile)||Environment.GetEnvironmentVariable("NT_NO_LZO")!=null) return plain;
    try{ return Lzo.Pack(plain,gameFile); }catch(Exception e){ Console.WriteLine("   LZO: "+e.Message+" (fica sem compressao)"); return plain; }
  }
  internal static void WriteMdpMod(Cpk c,CpkEntry mdp,string name,byte[] pix,string modDir,Action<string> Log){
    Directory.CreateDirectory(Path.Combine(modDir,"SWAP"));
    string rel="SWAP\\"+name+"-EDIT.MDP";
    File.WriteAllBytes(Path.Combine(modDir,rel),pix);
    var lines=new List<string>(); var tail=new Dictionary<string,long>();
    // Both sizes are the plain length, with a fresh tail map for this single file.
    if(ServeFile(c,mdp,pix.Length,pix.Length,rel,lines,tail,Log)) Log(name+".MDP <- "+rel);
    // swap.txt holds only this file's lines.
    File.WriteAllLines(Path.Combine(modDir,"swap.txt"),lines);
  }
  internal static Cpk FindModel(Cpk[] cpks,string model,out CpkEntry mdv,out CpkEntry mdp){
    foreach(var c in cpks){
      mdv=c.Files.FirstOrDefault(x=>string.Equals(x.Path,model+".MDV",StringComparison.OrdinalIgnoreCase));
      mdp=c.Files.FirstOrDefault(x=>string.Equals(x.Path,model+".MDP",StringComparison.OrdinalIgnoreCase));
      // Returns the first cpk with both entries; otherwise the outs and result are null.
      if(mdv!=null&&mdp!=null) return c;
    } mdv=mdp=null; return null;
  }
  // Serve um arquivo do jogo a partir do mod (SWAP\<rel>): regrava o Size e o Extract Size da entrada
  // na tabela do cpk. Se o novo for maior que o espaco original, o arquivo vai para a cauda do cpk
  // alinhada a 0x100000 (os seguintes alinhados a 0x800) e o FileOffset e regravado.
  // Linhas do swap.txt: "patch <cpk> <pos> <bytes>" e "<cpk> <off> <size> <rel>".
  internal static bool ServeFile(Cpk c,CpkEntry tm,long newSize,long newExtract,string rel,List<string> lines,Dictionary<string,long> tail,Action<string> Log){
    string cpk=c.Name.ToLowerInvariant();
    Int64 off=tm.Offset,fz=tm.Size;
    var patches=new List<Tuple<long,int,long>>{ Tuple.Create(tm.SizeAt,tm.SizeLen,newSize), Tuple.Create(tm.ExtractAt,tm.ExtractLen,newExtract) };
    if(newSize>tm.Size){
      // Returns false without adding lines when a larger file has no FileOffset field.
      if(tm.OffsetAt<0){ Log(tm.Path+": tabela sem FileOffset, pulei"); return false; }
      long at; if(!tail.TryGetValue(cpk,out at)) at=(c.Length+0xFFFFF)&~0xFFFFF;
      off=at;fz=newSize; tail[cpk]=(at+newSize+0x7FF)&~(long)0x7FF;
      patches.Add(Tuple.Create(tm.OffsetAt,tm.OffsetLen,off-tm.OffsetBase));
    }
    foreach(var p in patches){ if(p.Item1<0||p.Item2<=0) continue; var sb=new StringBuilder();
      for(int k=0;k<p.Item2;k++){ byte b=(byte)(p.Item3>>(8*(p.Item2-1-k))); byte s=tm.TocEncrypted?(byte)(b^Cpk.Key((int)(p.Item1-tm.TocTableAt)+k)):b; sb.Append(s.ToString("X2")); }
      lines.Add("patch "+cpk+" "+p.Item1.ToString("X")+" "+sb); }
    lines.Add(cpk+" "+off.ToString("X")+" "+fz.ToString("X")+" "+rel);
    return true;
  }
}
