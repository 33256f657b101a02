using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

internal static partial class Outfit {
    internal static float[] Sub(float[] a, float[] b) { return new float[]{a[0]-b[0],a[1]-b[1],a[2]-b[2]}; }
    private static float Dot(float[] a, float[] b) { return a[0]*b[0]+a[1]*b[1]+a[2]*b[2]; }
    internal static float Len(float[] a) { return (float)Math.Sqrt(Dot(a,a)); }
    // rotacao (matriz 9 floats, por linhas) que leva a direcao a ate a direcao b
    private static float[] Turn(float[] a, float[] b){
        float la=Len(a),lb=Len(b);
        float[] ua=new float[]{a[0]/la,a[1]/la,a[2]/la}; float[] ub=new float[]{b[0]/lb,b[1]/lb,b[2]/lb};
        float[] cr=new float[]{ua[1]*ub[2]-ua[2]*ub[1],ua[2]*ub[0]-ua[0]*ub[2],ua[0]*ub[1]-ua[1]*ub[0]};
        float lc=Len(cr); float c=Dot(ua,ub);
        if(lc<1e-6f) return new float[]{1,0,0,0,1,0,0,0,1}; // as duas direcoes ja coincidem
        cr[0]/=lc;cr[1]/=lc;cr[2]/=lc;
        float s=lc,t=1-c;
        // Rodrigues rotation with unit axis cr, cosine c and sine lc. The cross product of two
        // unit vectors has a length equal to the sine of the angle between them.
        return new float[]{ c+cr[0]*cr[0]*t, cr[0]*cr[1]*t-cr[2]*s, cr[0]*cr[2]*t+cr[1]*s,
                            cr[1]*cr[0]*t+cr[2]*s, c+cr[1]*cr[1]*t, cr[1]*cr[2]*t-cr[0]*s,
                            cr[2]*cr[0]*t-cr[1]*s, cr[2]*cr[1]*t+cr[0]*s, c+cr[2]*cr[2]*t };
    }
    // rotacao em volta de um osso, aplicada ao ponto a partir daquele osso
    private static float[] RotP(float[] r, float[] piv, float[] p, bool inverse){
        float[] q=Sub(p,piv);
        float x,y,z;
        // With inverse set, the transpose of r is applied, and for a rotation matrix that undoes
        // it.
        if(!inverse){ x=r[0]*q[0]+r[1]*q[1]+r[2]*q[2]; y=r[3]*q[0]+r[4]*q[1]+r[5]*q[2]; z=r[6]*q[0]+r[7]*q[1]+r[8]*q[2]; }
        else        { x=r[0]*q[0]+r[3]*q[1]+r[6]*q[2]; y=r[1]*q[0]+r[4]*q[1]+r[7]*q[2]; z=r[2]*q[0]+r[5]*q[1]+r[8]*q[2]; }
        return new float[]{x+piv[0],y+piv[1],z+piv[2]};
    }
    // distancia do ponto ao segmento entre as juntas a e b
    private static float SegDist(float[] p, float[] a, float[] b){
        float[] ab=Sub(b,a); float[] ap=Sub(p,a);
        float l2=Dot(ab,ab);
        // t is clamped to [0,1] so the nearest point stays on the segment. A zero-length segment
        // measures to a.
        float t=l2>0?Math.Max(0f,Math.Min(1f,Dot(ap,ab)/l2)):0f;
        return Len(new float[]{a[0]+ab[0]*t-p[0],a[1]+ab[1]*t-p[1],a[2]+ab[2]*t-p[2]});
    }
    // ossos que controlam cada parte: o braco gira pelo ombro ate a mao, a perna pelo quadril ate
    // o pe. J[i]=ossos que mandam, W[i]=peso de cada um
    private static void AutoRig(Skeleton sk, List<float[]> P, List<float[]> baseBody,float lo,float hi,out int[][] J,out float[][] W,Action<string> log){
        float h=hi-lo;
        // Names missing from the skeleton are dropped. js must hold at least one bone, since js[0]
        // is the default choice.
        List<int> js=RigNames.Select(n=>Array.IndexOf(sk.Names,n)).Where(j=>j>=0).ToList();
        HashSet<int> inSet=new HashSet<int>(js);
        Func<int,float[]> at=j=>new float[]{sk.RestWorld[j][12],sk.RestWorld[j][13],sk.RestWorld[j][14]};
        Func<int,int> bpar=j=>{ int pz=sk.Parent[j]; while(pz>=0 && !inSet.Contains(pz)) pz=sk.Parent[pz]; return pz; }; // o ultimo osso acima deste entre os controlados
        Dictionary<int,List<int>> children=js.ToDictionary(j=>j, j=>js.Where(c=>bpar(c)==j).ToList());
        Func<string,int> b=n=>Array.IndexOf(sk.Names,n);
        // ponta de cada osso controlado: o filho mais perto em x (coxas por ultimo)
        Dictionary<int,float[]> tip=new Dictionary<int,float[]>();
        foreach(int j in js){
            float[] p=at(j);
            if(children[j].Count>0) tip[j]=at(children[j].OrderBy(c=>Math.Abs(at(c)[0]-p[0])+(sk.Names[c].Contains("UPLEG")?1:0)).First());
            else{ // sem filhos: a ponta fica pra fora do osso, na direcao que vem do pai
                int par=bpar(j);
                float[] d=par<0?new float[]{0,1,0}:Sub(p,at(par));
                // The stub is a fraction of body height: head 12%, hand 6%, others 4%. With h=1.8
                // the head tip lies 0.216 past the joint.
                float len=Len(d); float stub=sk.Names[j]=="HEAD"?0.12f*h : sk.Names[j].Contains("HAND")?0.06f*h : 0.04f*h;
                tip[j]=len>0?new float[]{p[0]+d[0]/len*stub,p[1]+d[1]/len*stub,p[2]+d[2]/len*stub} : new float[]{p[0],p[1]+stub,p[2]};
            }
        }
        // lado para o braco: pelo osso do proprio esqueleto, nao pela nuvem (pode ser assimetrica)
        float left=at(b("LEFTHAND"))[0]>at(b("RIGHTHAND"))[0] ? 1 : -1;
        // centro do corpo em x (faixa da cintura); guia: media dos 20 pontos mais afastados para o lado
        // na altura do tronco; sola: media dos pontos mais baixos daquele lado
        Func<List<float[]>,float> centre=pts=> pts.Where(p=>p[1]>lo+h*0.45f && p[1]<lo+h*0.6f).Average(p=>p[0]);
        Func<List<float[]>,float,float[]> guide=(pts,side)=>{
            float cx=centre(pts);
            List<float[]> rp=pts.Where(p=>p[1]>lo+h*0.3f && p[1]<lo+h*0.85f && (p[0]-cx)*side>0)
                .OrderByDescending(p=>(p[0]-cx)*side).Take(20).ToList();
            // An empty selection makes Average throw, so each side needs points between 30% and
            // 85% of the height.
            return new float[]{rp.Average(p=>p[0]),rp.Average(p=>p[1]),rp.Average(p=>p[2])};
        };
        Func<List<float[]>,float,float[]> sole=(pts,side)=>{
            float cx=centre(pts);
            List<float[]> rw=pts.Where(p=>p[1]<lo+h*0.05f && (p[0]-cx)*side>0).ToList();
            return rw.Count==0?null:new float[]{rw.Average(p=>p[0]),rw.Average(p=>p[1]),rw.Average(p=>p[2])};
        };
        Dictionary<int,Tuple<float[],float[]>> turn=new Dictionary<int, Tuple<float[],float[]>>();
        foreach(float side in new float[]{1,-1}){
            string nm=side==left?"LEFT":"RIGHT"; int arm=b(nm+"ARM"), up=b(nm+"UPLEG");
            if(arm>=0){ // o ombro gira a inclinacao que o braco do modelo tem a mais do que o do mestre
                float[] pv=at(arm);
                float[] g=guide(baseBody,side),gm=guide(P,side);
                float[] a=Sub(g,pv), c=Sub(gm,pv);
                turn[arm]=Tuple.Create(Turn(a,c),pv);
                // The clamp keeps rounding from pushing the cosine outside the range of Acos,
                // which would give NaN.
                log("  "+nm+" braco: "+(Math.Acos(Math.Max(-1f,Math.Min(1f,Dot(a,c)/Len(a)/Len(c))))*180/Math.PI).ToString("F0")+" graus ate a mao do modelo");
            }
            float[] sb=sole(baseBody,side),sm=sole(P,side);
            if(up>=0 && sb!=null && sm!=null){ // a perna gira pelo quadril: o pe tem de pousar onde o do modelo pousa
                float[] hp=at(up);
                float[] fp=at(b(nm+"FOOT"));
                // The foot keeps its height and moves only by the sole difference in x and z.
                float[] want=new float[]{fp[0]+sm[0]-sb[0],fp[1],fp[2]+sm[2]-sb[2]};
                float[] a=Sub(fp,hp), c=Sub(want,hp);
                turn[up]=Tuple.Create(Turn(a,c),hp);
                log("  "+nm+" perna: pe do modelo "+(sm[0]-sb[0]).ToString("+0.00;-0.00")+" m para o lado");
            }
        }
        // rotacao que vale para cada osso: a do primeiro ombro/quadril girado acima dele
        Func<int,Tuple<float[],float[]>> T=j=>{ int c=j; while(c>=0){ if(turn.ContainsKey(c)) return turn[c]; c=sk.Parent[c]; } return null; };
        // inicio e ponta de cada osso, ja girados para o corpo do modelo
        Dictionary<int,float[]> m0=new Dictionary<int, float[]>(), m=new Dictionary<int, float[]>();
        // Bone segments are turned onto the model body before assignment. Bones with no turned
        // shoulder or hip above them keep their rest place.
        foreach(int j in js){ var tn=T(j); m0[j]=tn==null?at(j):RotP(tn.Item1,tn.Item2,at(j),false); m[j]=tn==null?tip[j]:RotP(tn.Item1,tn.Item2,tip[j],false); }
        J=new int[P.Count][]; W=new float[P.Count][];
        Dictionary<int,HashSet<int>> chain=new Dictionary<int, HashSet<int>>(); // vizinhos de cada osso: os filhos e o pai
        foreach(int j in js){ var hs=new HashSet<int>(children[j]); int pr=bpar(j); if(pr>=0) hs.Add(pr); chain[j]=hs; }
        // altura da virilha: media das duas coxas
        float crotch=(at(b("LEFTUPLEG"))[1]+at(b("RIGHTUPLEG"))[1])/2f;
        // abaixo da virilha o lado do ponto vem do osso do quadril; px e o sinal do lado esquerdo em x
        float hipX=at(b("HIPSBONE"))[0]; float px=Math.Sign(at(b("LEFTUPLEG"))[0]-hipX);
        Dictionary<int,int> legSide=new Dictionary<int, int>();
        // Only leg bones prefixed LEFT or RIGHT get a side. Every other bone stays allowed for
        // every point.
        foreach(int j in js){ string n=sk.Names[j]; if(!System.Text.RegularExpressions.Regex.IsMatch(n,"UPLEG|LEG|FOOT|TOE")) continue; if(n.StartsWith("LEFT")) legSide[j]=1; else if(n.StartsWith("RIGHT")) legSide[j]=-1; }
        int crossed=0;
        for(int i=0;i<P.Count;i++){
            float[] pt=P[i];
            // Above the crotch mySide is 0 and every bone is allowed. Below it, px makes the left
            // leg side 1, matching legSide.
            int mySide = pt[1]<crotch ? (((pt[0]-hipX)*px>=0)?1:-1) : 0;
            Func<int,bool> side = j=>{ int s; return mySide==0 || !legSide.TryGetValue(j,out s) || s==mySide; };
            // osso mais proximo pela distancia ao segmento entre a junta e a ponta, so entre os do lado do ponto
            int best=js[0]; float dbest=float.MaxValue,dglob=float.MaxValue;
            foreach(int j in js){ float dd=SegDist(pt,m0[j],m[j]); if(dd<dglob) dglob=dd; if(side(j) && dd<dbest){ dbest=dd; best=j; } }
            // Counts points whose closest bone overall sat on the other leg.
            if(dbest>dglob) crossed++;
            int sec=-1; float sd=float.MaxValue;
            foreach(int c in chain[best]) if(side(c)){ float dd=SegDist(pt,m0[c],m[c]); if(dd<sd){sd=dd;sec=c;} } // dedo: na mao; coxa: no joelho
            // Weights fall with the fourth power of distance, and the 1e-4 floor keeps a point
            // lying on a bone from dividing by zero. Example: dbest 0.1 gives w 10000; sd 0.12
            // gives 4823, scaled by (1.6-1.2)/0.6=0.67 to 3215, so the weights come out 0.76 and
            // 0.24.
            float w=1f/(float)Math.Pow(Math.Max(dbest,1e-4f),4);
            float w2=sec>=0 && sd<dbest*1.6f ? 1f/(float)Math.Pow(Math.Max(sd,1e-4f),4) : 0f;
            // The scale is 1 when the neighbour is as close as the best bone and 0 at 1.6 times
            // that distance, so the secondary weight fades out without a jump.
            if(w2>0) w2*=(1.6f-sd/Math.Max(dbest,1e-4f))/0.6f; // osso secundario decrescendo
            float wsum=w+w2;
            // pesos normalizados para somar 1
            J[i]=w2>0?new int[]{best,sec}:new int[]{best}; W[i]=w2>0?new float[]{w/wsum,w2/wsum}:new float[]{1f};
            float[] nv=new float[3];
            // Each point is moved back by the inverse rotation of its bones, blended by weight, so
            // the outfit returns to the master pose even though its bones were picked in the
            // model's tilted pose.
            for(int k=0;k<J[i].Length;k++){ var tn=T(J[i][k]); float[] q=tn==null?pt:RotP(tn.Item1,tn.Item2,pt,true); nv[0]+=q[0]*W[i][k]; nv[1]+=q[1]*W[i][k]; nv[2]+=q[2]*W[i][k]; }
            // P is overwritten in place, so the caller gets the re-posed points.
            P[i][0]=nv[0]; P[i][1]=nv[1]; P[i][2]=nv[2];
        }
        log("auto-rig: "+string.Join(", ",J.SelectMany(x=>x).GroupBy(x=>x).OrderByDescending(g=>g.Count()).Select(g=>sk.Names[g.Key]+" "+g.Count())));
        if(crossed>0) log("auto-rig: "+crossed+" pontos das pernas ficaram com a perna do seu lado (a outra estava mais perto)");
    }
    // modifica uma parte: os pontos em volta do centro dela passam por rotacao em tres eixos, escala e deslocamento
    public static List<float[]> PartXform(List<float[]> pts, string spec)
    {
        // float.Parse throws on a token that is not a number.
        float[] v=spec.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries).Select(s=>float.Parse(s,CultureInfo.InvariantCulture)).ToArray();
        // Fewer than seven numbers, or no points, returns the same list untouched. v[3], v[4] and
        // v[5] are degrees about x, y and z.
        if(v.Length<7 || pts.Count==0) return pts;
        // The pivot is the centre of the bounding box, not the mean of the points.
        float[] c=new float[3]; for(int k=0;k<3;k++) c[k]=(pts.Min(p=>p[k])+pts.Max(p=>p[k]))/2;
        double rx=v[3]*Math.PI/180, ry=v[4]*Math.PI/180, rz=v[5]*Math.PI/180;
        return pts.Select(p=>{
            float x=p[0]-c[0],y=p[1]-c[1],z=p[2]-c[2];
            // The rotations apply in order x, then y, then z.
            double y1=y*Math.Cos(rx)-z*Math.Sin(rx), z1=y*Math.Sin(rx)+z*Math.Cos(rx); // eixo x
            double x2=x*Math.Cos(ry)+z1*Math.Sin(ry), z2=-x*Math.Sin(ry)+z1*Math.Cos(ry); // eixo y
            double x3=x2*Math.Cos(rz)-y1*Math.Sin(rz), y3=x2*Math.Sin(rz)+y1*Math.Cos(rz); // eixo z
            return new float[]{(float)(x3*v[6]+c[0]+v[0]),(float)(y3*v[6]+c[1]+v[1]),(float)(z2*v[6]+c[2]+v[2])}; // escala em volta do centro, depois desloca
        }).ToList();
    }
    private static Func<byte[], string, byte[]> AnimationsOf(Cpk[] cpks, Dictionary<string, string> texMap, Action<string> log)
    {
        texMap = texMap ?? new Dictionary<string,string>();
        string anims;
        texMap.TryGetValue("anims", out anims);
        // A missing or unparsable value reads as 0. With legs and arms both 0, the posture pass
        // runs only if a pose: key exists.
        Func<string,float> g=k=>{ string s; float v; return texMap.TryGetValue(k,out s) && float.TryParse(s,NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:0; };
        float legs=g("legs"),arms=g("arms");
        // articulacoes escolhidas pela pessoa: graus em cada eixo, valem em toda animacao deste personagem
        Dictionary<string,float[]> custom=new Dictionary<string,float[]>(StringComparer.OrdinalIgnoreCase);
        foreach(var e in texMap) if(e.Key.StartsWith("pose:",StringComparison.OrdinalIgnoreCase)){
            var vals=e.Value.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries).Select(x=>{float v;return float.TryParse(x,NumberStyles.Float,CultureInfo.InvariantCulture,out v)?v:0;}).ToArray();
            // Entries with fewer than three numbers are dropped, and an unparsable number counts
            // as 0.
            if(vals.Length>=3) custom[e.Key.Substring(5)]=Anim.Euler(vals[0],vals[1],vals[2]);
        }
        // um clipe .hanim substitui a animacao com o mesmo nome
        Dictionary<string,string> clips=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // o nome compara depois de tirar o prefixo que alguns nomes trazem (1^2B_wait e 2B_wait)
        Func<string,string> suffix=nm=>{nm=nm.Replace('^','-'); int u=nm.IndexOf('_'); return u>0?nm.Substring(u+1):nm;};
        if(!string.IsNullOrEmpty(anims) && Directory.Exists(anims)){
            foreach(string f2 in Directory.GetFiles(anims,"*.hanim")) clips[suffix(Path.GetFileNameWithoutExtension(f2))]=f2;
            log("animacoes do esqueleto mestre: "+clips.Count+" arquivos em "+anims);
            // Once a folder is found, the MDV lookup below is skipped, so the two sources never
            // combine.
            anims=null; // ja vale a pasta, nao precisa ler a do pai
        }
        // These keys skip suffix, so the key must already be the stripped name to match. They
        // replace folder entries of the same name.
        foreach(var e in texMap) if(e.Key.StartsWith("hanim:",StringComparison.OrdinalIgnoreCase) && File.Exists(e.Value)) clips[e.Key.Substring(6).Replace('^','-')]=e.Value;
        // animacoes de outro personagem, pelo nome dado em anims
        byte[] srcMdv=null;
        if(!string.IsNullOrEmpty(anims) && !anims.StartsWith("NIER03",StringComparison.OrdinalIgnoreCase)){
            foreach(Cpk c in cpks){ var f=c.Files.FirstOrDefault(x=>string.Equals(x.Path,"CHARA/"+anims+".MDV",StringComparison.OrdinalIgnoreCase)); if(f!=null){ srcMdv=c.Read(f);break;} }
            log(srcMdv!=null?"animacoes de "+anims.ToUpperInvariant():"animacoes: "+anims+" nao encontrado, ficam as do pai");
        }
        // This cache is shared by every call of the returned function, so each .hanim file is read
        // once.
        var loaded=new Dictionary<string, Humanoid.Clip>(StringComparer.OrdinalIgnoreCase);
        // o modelo volta pronto: proporcoes do personagem e as animacoes escolhidas
        return (mdv,target)=>{
            byte[] targetMdv=null;
            foreach(Cpk c in cpks){ var f=c.Files.FirstOrDefault(x=>string.Equals(x.Path,"CHARA/"+target+".MDV",StringComparison.OrdinalIgnoreCase)); if(f!=null){ targetMdv=c.Read(f);break;} }
            // If no archive holds the target's MDV, proportions are left as they are.
            Skeleton tgt=targetMdv!=null?Anim.Load(targetMdv, new List<Motion>()):null;
            if(tgt!=null){ mdv=Program.OwnProportions(mdv,tgt,s=>log(target+": "+s)); }
            if(clips.Count>0){ int rep; mdv=Program.MapMotions(mdv,(sk,m,file)=>{string c; if(!clips.TryGetValue(suffix(m.Name),out c)) return file; Humanoid.Clip cl; if(!loaded.TryGetValue(c,out cl)) loaded[c]=cl=Humanoid.Read(c); int converted; return Humanoid.ToCmf(cl,file,sk,m,out converted);},out rep); log(target+": "+rep+" animacoes do esqueleto mestre"); }
            if(srcMdv!=null){ mdv=Program.OwnAnimations(mdv,srcMdv,target,anims.ToUpperInvariant()); log(target+": "+Program.LastOwnAnims+" animacoes de "+anims.ToUpperInvariant()); }
            // Posture runs last, on top of whatever animations were swapped in above.
            if(legs!=0 || arms!=0 || custom.Count>0){ mdv=Program.PostureAnimations(mdv,legs,arms,custom,s=>log(target+": "+s)); }
            return mdv;
        };
    }
    // afastamento em x do ponto, so abaixo da virilha (a forma das coxas volta pro corpo inteiro)
    public static float SpreadOffset(float x, float y, float cx, float crotch, float d){
        if(y>=crotch || x==cx) return 0f;
        // Example: d=0.03 at 4 cm below the crotch gives a blend of 0.5 and an offset of ±0.015.
        float blend=Math.Min(1f,(crotch-y)/0.08f); // 8 cm abaixo da virilha, inteiro
        return Math.Sign(x-cx)*d*blend;
    }
}
