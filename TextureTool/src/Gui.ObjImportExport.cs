/*
 * Carries the shared GUI state and localized text for the editor, plus a round trip of mesh vertex
 * positions through Wavefront OBJ for the loaded model. ExportObj writes each mesh part as an
 * object named "partN", with positions, flipped UVs, faces and an MTL file that points at a PNG
 * per distinct texture. ImportObj reads OBJ "v" lines grouped by "o"/"g" lines, matches each group
 * to a part by that "partN" name or by order, and writes the positions as big-endian floats into a
 * copy of the model's raw buffer. It then writes that buffer out as a mod folder and only
 * afterwards copies it into curModel and every part's vertex array before redrawing. Both return
 * at once when curModel or curParts is null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Drawing;

static partial class Gui {
    class PackInfo {
        public Cpk Cpk; public CpkEntry V, P; public string Dir, Name;
        /// <summary>
        /// Joins Dir and Name with "/", the same form ImportObj builds by hand for
        /// Program.FindModel.
        /// </summary>
        public string Key { get { return Dir + "/" + Name; } }
    }

    class ImpMesh {
        public string Name, Follow, Xform, Shade;
        public int Tris;
        /// <summary>
        /// A negative Tris leaves out the triangle count. Follow and Shade codes are matched
        /// against the option tables with First, which throws if the code is not listed.
        /// </summary>
        public override string ToString() {
            // With Tris 12345 under an en-US culture this gives "body   (12,345 tri)", because
            // "N0" adds group separators and no decimals.
            string s = Tris >= 0 ? Name + "   (" + Tris.ToString("N0", CultureInfo.CurrentCulture) + " tri)" : Name;
            if (Follow != null) s += "   → " + ImpFollowOptions().First(o => o[0] == Follow)[1];
            if (Shade != null) s += "   [" + ImpShadeOptions().First(o => o[0] == Shade)[1] + "]";
            if (Xform != null) s += "   ✎";
            return s;
        }
    }

    /// <summary>
    /// Text for the three UI languages, keyed by the same string ids in each language.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> L = new Dictionary<string, Dictionary<string, string>> {
        { "pt", new Dictionary<string, string> {
            { "title", "NieR — Editor de Texturas e Modelos" },
            { "media", "Jogo (ISO ou pasta media):" }, { "browse", "Procurar…" }, { "search", "Buscar pacote…" },
            { "textonly", "só imagens com texto" }, { "packs", "{0} pacotes" },
            { "replace", "Substituir…" }, { "revert", "Restaurar" }, { "export", "Salvar PNG original" },
            { "edited", "● editada" }, { "build", "Gerar" }, { "dest", "Destino:" },
            { "asmod", "Mod (pasta MODS):" }, { "aslang", "Idioma (pasta TEXT):" }, { "openproj", "Abrir pasta das edições" },
            { "nomedia", "Escolha a pasta da ISO do jogo (ou a pasta media, com layer1.cpk e layer2.cpk)." },
            { "loading", "Lendo o jogo…" },
            { "sizewarn", "A imagem tem {0}x{1}, a original {2}x{3}.\nTamanho diferente (HD) ainda não é aplicado no jogo. Continuar mesmo assim?" },
            { "built", "Pronto: {0}\nSalvo em {1}" }, { "nothing", "Nenhuma imagem editada para gerar." },
            { "err", "Erro: {0}" }, { "png", "Imagens PNG|*.png" },
            { "noname", "Digite um nome para o mod." },
            { "uilang", "Idioma:" },
            { "tex", "{0}x{1}  {2}" }, { "project", "Edições ficam em: {0}" }
        } },
        { "en", new Dictionary<string, string> {
            { "title", "NieR — Texture and Model Editor" },
            { "media", "Game (ISO or media folder):" }, { "browse", "Browse…" }, { "search", "Search pack…" },
            { "textonly", "images with text only" }, { "packs", "{0} packs" },
            { "replace", "Replace…" }, { "revert", "Restore" }, { "export", "Save original PNG" },
            { "edited", "● edited" }, { "build", "Build" }, { "dest", "Destination:" },
            { "asmod", "Mod (MODS folder):" }, { "aslang", "Language (TEXT folder):" }, { "openproj", "Open edits folder" },
            { "nomedia", "Choose the folder of the game's ISO (or the media folder, with layer1.cpk and layer2.cpk)." },
            { "loading", "Reading the game…" },
            { "sizewarn", "The image is {0}x{1}, the original {2}x{3}.\nA different size (HD) is not applied in the game yet. Continue anyway?" },
            { "built", "Done: {0}\nSaved to {1}" }, { "nothing", "No edited image to build." },
            { "err", "Error: {0}" }, { "png", "PNG images|*.png" },
            { "noname", "Type a name for the mod." },
            { "uilang", "Language:" },
            { "tex", "{0}x{1}  {2}" }, { "project", "Edits are kept in: {0}" }
        } },
        { "es", new Dictionary<string, string> {
            { "title", "NieR — Editor de Texturas y Modelos" },
            { "media", "Juego (ISO o carpeta media):" }, { "browse", "Buscar…" }, { "search", "Buscar paquete…" },
            { "textonly", "solo imágenes con texto" }, { "packs", "{0} paquetes" },
            { "replace", "Reemplazar…" }, { "revert", "Restaurar" }, { "export", "Guardar PNG original" },
            { "edited", "● editada" }, { "build", "Generar" }, { "dest", "Destino:" },
            { "asmod", "Mod (carpeta MODS):" }, { "aslang", "Idioma (carpeta TEXT):" }, { "openproj", "Abrir carpeta de ediciones" },
            { "nomedia", "Elige la carpeta de la ISO del juego (o la carpeta media, con layer1.cpk y layer2.cpk)." },
            { "loading", "Leyendo el juego…" },
            { "sizewarn", "La imagen es de {0}x{1}, la original {2}x{3}.\nUn tamaño distinto (HD) aún no se aplica en el juego. ¿Continuar de todos modos?" },
            { "built", "Listo: {0}\nGuardado en {1}" }, { "nothing", "Ninguna imagen editada para generar." },
            { "err", "Error: {0}" }, { "png", "Imágenes PNG|*.png" },
            { "noname", "Escribe un nombre para el mod." },
            { "uilang", "Idioma:" },
            { "tex", "{0}x{1}  {2}" }, { "project", "Las ediciones se guardan en: {0}" }
        } }
    };
    /// <summary>
    /// Key into L for the language in use, starting as Portuguese.
    /// </summary>
    static string ui = "pt";
    static readonly string[] TextPacks = new string[] { "TITLE", "GAME_EVENT", "COMMON", "SYSTEM", "FLASH01", "LOAD", "LOGO", "WINDOW", "MENU", "SHOP", "KEY", "BATTLE" };
    static List<PackInfo> allPacks = new List<PackInfo>();
    static Bitmap checker = Checker();

    static readonly List<Humanoid.Clip> aeUndo = new List<Humanoid.Clip>();
    static int edActive = -1;
    static HashSet<int> edSel = new HashSet<int>();
    static HashSet<int> edFaces = new HashSet<int>();
    static List<object> edUndoStack = new List<object>();
    static List<object> edRedoStack = new List<object>();
    static bool edShowVerts = true;
    static char edSelMode = 'V';
    static int edBrush = 1;
    static string edPivot = "sel";
    static double edStep = 0.05;
    static int edAxis = -1;
    static readonly List<Action> edTextUpdates = new List<Action>();
    static char edSculptMode = 'U';
    static double edSculptRadius = 3.0, edSculptStrength = 0.1;
    /// <summary>
    /// Read once when the type is first initialized. Only the exact value "1" turns it on.
    /// </summary>
    static readonly bool MapEditing = Environment.GetEnvironmentVariable("NT_MAP_EDIT") == "1";

    static readonly HashSet<int> edDirtyBufs = new HashSet<int>();
    static readonly System.Diagnostics.Stopwatch edApplyClock = System.Diagnostics.Stopwatch.StartNew();
    static char edModeBeforeObj = 'V';
    static List<MdlFile.MeshPart> impSrcParts = new List<MdlFile.MeshPart>();
    static List<string> impSrcTex = new List<string>();
    static List<Motion> impGameMotions = new List<Motion>();
    /// <summary>
    /// A '|' alternation in regular-expression syntax; "lod[1-9]" matches lod1 to lod9.
    /// </summary>
    static readonly string kDefaultSkip = "broken|damage|serious|angry|sad|surprise|lod[1-9]|sword|weapon|blade|katana";
    /// <summary>
    /// Texture names are compared without regard to case.
    /// </summary>
    static Dictionary<string, MdlFile.Img> impTexCache = new Dictionary<string, MdlFile.Img>(StringComparer.OrdinalIgnoreCase);
    static int impLastMode = -1;
    static List<PackInfo> allModels = new List<PackInfo>();

    static readonly string[] kPlayerModels = new string[] { "NIER030", "NIER031", "NIER040" };
    /// <summary>
    /// Six entries; the last one is null rather than a list of folders.
    /// </summary>
    static readonly string[][] kKindDirs = new string[][] {
        new string[] { "CHARA" }, new string[] { "BG", "SKY" }, new string[] { "OBJ" }, new string[] { "WEAPON" }, new string[] { "EVENT" }, null };

    static Dictionary<string, Tuple<long, MdlFile.Img>> imgCache = new Dictionary<string, Tuple<long, MdlFile.Img>>();
    static Dictionary<string, MdlFile.Img> curLib = new Dictionary<string, MdlFile.Img>();
    static List<Motion> curMotions = new List<Motion>();

    /// <summary>
    /// Applies vertex positions from a chosen OBJ file to the selected model and writes the result
    /// as a mod under exeDir/MODS.
    /// </summary>
    static void ImportObj() {
        PackInfo pack = modelList.SelectedItem as PackInfo;
        if (curModel == null || curParts == null || pack == null) return;
        string path;
        using (OpenFileDialog dlg = new OpenFileDialog { Filter = "Wavefront OBJ|*.obj", Title = T("importobj") }) {
            if (dlg.ShowDialog(form) != DialogResult.OK) return;
            path = dlg.FileName;
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        // Sorted by part index, so parts are applied and the skipped ones reported in ascending
        // order.
        var groups = new SortedDictionary<int, List<float[]>>();
        List<float[]> cur = null;
        int seq = 0;
        foreach (string raw in File.ReadLines(path)) {
            string line = raw.Trim();
            // "part(\d+)" may match anywhere in the line, so "o part3" goes to part 3. A group
            // line without it takes seq, the number of group lines seen before it, so the third
            // unnamed group goes to part 2. Two groups with the same number append to one list.
            if (line.StartsWith("o ") || line.StartsWith("g ")) {
                Match m = Regex.Match(line, "part(\\d+)");
                int idx = m.Success ? int.Parse(m.Groups[1].Value) : seq;
                seq++;
                if (!groups.TryGetValue(idx, out cur)) groups[idx] = cur = new List<float[]>();
            } else if (line.StartsWith("v ")) {
                string[] tok = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length >= 4) {
                    // Vertices that come before any group line go to part 0.
                    if (cur == null) groups[0] = cur = new List<float[]>();
                    cur.Add(new float[] { float.Parse(tok[1], inv), float.Parse(tok[2], inv), float.Parse(tok[3], inv) });
                }
            }
        }

        // Works on a copy, so cancelling or a failed write leaves curModel.Pix unchanged.
        byte[] pix = (byte[])curModel.Pix.Clone();
        int applied = 0;
        List<string> bad = new List<string>();
        foreach (var kv in groups) {
            if (kv.Key < 0 || kv.Key >= curParts.Count) {
                bad.Add("part" + kv.Key);
                continue;
            }
            MdlFile.MeshPart part = curParts[kv.Key];
            // The vertex count must match exactly. 100 vertices against a 120-vertex part is
            // reported as "part2 (100/120)" and the part is left unchanged.
            if (kv.Value.Count != part.N) {
                bad.Add("part" + kv.Key + " (" + kv.Value.Count + "/" + part.N + ")");
                continue;
            }
            // Each coordinate is stored big-endian, so the bytes from BitConverter (little-endian
            // on common hardware) are reversed. With VOff 64 and Stride 32, the y of vertex 2
            // starts at 64 + 2*32 + 4 = 132.
            for (int i = 0; i < part.N; i++)
                for (int c = 0; c < 3; c++) {
                    byte[] b = BitConverter.GetBytes(kv.Value[i][c]);
                    int o = part.VOff + i * part.Stride + c * 4;
                    pix[o] = b[3]; pix[o + 1] = b[2]; pix[o + 2] = b[1]; pix[o + 3] = b[0];
                }
            applied++;
        }
        // When no group fits any part, nothing is written and every rejected group is listed.
        if (applied == 0) {
            MessageBox.Show(T("importnone", string.Join(", ", bad)), form.Text);
            return;
        }

        // The folder name is derived from the pack name, so a later import for the same pack goes
        // to the same folder.
        string modName = "editado-" + pack.Name.ToLowerInvariant();
        string outDir = Path.Combine(exeDir, "MODS", modName);
        string ask = T("importask", modName, applied, curParts.Count);
        if (MessageBox.Show(ask + (bad.Count > 0 ? "\n\n" + T("importbad", string.Join(", ", bad)) : ""), form.Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        try {
            // An existing folder with this name is deleted with all its contents before the write.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            Directory.CreateDirectory(outDir);
            CpkEntry vEntry, pEntry;
            // The archives are opened again from the media path to find the model's entries. Only
            // pEntry is used after this.
            Cpk cpk = Program.FindModel(Program.OpenCpks(mediaBox.Text), pack.Dir + "/" + pack.Name, out vEntry, out pEntry);
            if (cpk == null) {
                MessageBox.Show(T("err", pack.Name), form.Text);
                return;
            }
            Program.WriteMdpMod(cpk, pEntry, curModel.Name, pix, outDir, s => { });
            // Decodes every part back from the new buffer, including parts not in the OBJ, so the
            // preview arrays match the bytes just written. This is the same byte swap as above,
            // reversed.
            for (int k = 0; k < curParts.Count; k++) {
                MdlFile.MeshPart part = curParts[k];
                for (int i = 0; i < part.N; i++)
                    for (int c = 0; c < 3; c++) {
                        int o = part.VOff + i * part.Stride + c * 4;
                        part.V[i * 3 + c] = BitConverter.ToSingle(new byte[] { pix[o + 3], pix[o + 2], pix[o + 1], pix[o] }, 0);
                    }
            }
            // The model takes the new buffer only after the mod has been written.
            curModel.Pix = pix;
            RenderPreview(false);
            status.Text = T("importdone", outDir).Replace("\n", "  ");
            MessageBox.Show(T("importdone", outDir), form.Text);
        } catch (Exception ex) {
            status.Text = T("err", ex.Message);
            MessageBox.Show(T("err", ex.Message));
        }
    }

    /// <summary>
    /// Writes &lt;model&gt;.obj, &lt;model&gt;.mtl and the texture PNGs into a subfolder named
    /// after the model, creating it if needed.
    /// </summary>
    static void ExportObj() {
        if (curModel == null || curParts == null) return;
        using (FolderBrowserDialog dlg = new FolderBrowserDialog { Description = T("exportobj") }) {
            if (dlg.ShowDialog(form) != DialogResult.OK) return;
            string dir = Path.Combine(dlg.SelectedPath, curModel.Name);
            Directory.CreateDirectory(dir);
            CultureInfo inv = CultureInfo.InvariantCulture;
            StringBuilder obj = new StringBuilder();
            StringBuilder mtl = new StringBuilder();
            obj.AppendLine("# " + current.Key + " (NieR), exported by NierTextureTool");
            obj.AppendLine("mtllib " + curModel.Name + ".mtl");
            // OBJ indices start at 1 and count across the whole file. If part0 has 100 vertices,
            // local index 0 of part1 becomes 101.
            int baseIdx = 1, partNo = 0;
            var mats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MdlFile.MeshPart p in curParts) {
                // The "partN" names are what ImportObj's pattern reads back to match parts.
                obj.AppendLine("o part" + partNo++);
                for (int i = 0; i < p.N; i++)
                    obj.AppendLine("v " + p.V[i * 3].ToString("0.######", inv) + " " + p.V[i * 3 + 1].ToString("0.######", inv) + " " + p.V[i * 3 + 2].ToString("0.######", inv));
                for (int i = 0; i < p.N; i++)
                    obj.AppendLine("vt " + p.UV[i * 2].ToString("0.#####", inv) + " " + (1f - p.UV[i * 2 + 1]).ToString("0.#####", inv));
                // A part with no texture gets no usemtl line. Texture names are collected once
                // each, ignoring case.
                if (p.Tex != null) {
                    obj.AppendLine("usemtl " + Program.Safe(p.Tex));
                    mats.Add(p.Tex);
                }
                // The loop steps through the face list three at a time and ignores a trailing
                // incomplete triangle.
                for (int i = 0; i + 2 < p.F.Length; i += 3) {
                    int a = p.F[i] + baseIdx, b = p.F[i + 1] + baseIdx, c = p.F[i + 2] + baseIdx;
                    // Uses the same index for position and UV because each vertex has exactly one
                    // UV.
                    obj.AppendLine("f " + a + "/" + a + " " + b + "/" + b + " " + c + "/" + c);
                }
                baseIdx += p.N;
            }
            foreach (string m in mats) {
                mtl.AppendLine("newmtl " + Program.Safe(m));
                mtl.AppendLine("map_Kd " + Program.Safe(m) + ".png");
                mtl.AppendLine();
                MdlFile.Img img = null;
                // Looks first in the model's own textures and falls back to curLib when there is
                // no supported match.
                Tex2D tex = curModelTex.Textures.FirstOrDefault(t => string.Equals(t.Name, m, StringComparison.OrdinalIgnoreCase));
                if (tex != null && tex.Supported) img = OwnImg(tex);
                else curLib.TryGetValue(m, out img);
                // Only the first level (index 0) is saved. A PNG is written only when an image was
                // found.
                if (img != null) PngIo.Save(Path.Combine(dir, Program.Safe(m) + ".png"), img.Px[0], img.W[0], img.H[0]);
            }
            File.WriteAllText(Path.Combine(dir, curModel.Name + ".obj"), obj.ToString());
            File.WriteAllText(Path.Combine(dir, curModel.Name + ".mtl"), mtl.ToString());
            status.Text = T("exported", dir);
        }
    }
}
