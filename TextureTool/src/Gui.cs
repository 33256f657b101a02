/*
 * Holds the static state that Gui methods share: the main form and its controls, plus the current
 * selection and view data for the pack list, the "ae" animation controls, the mesh editor ("ed"),
 * the importer ("imp"), the model browser and its animation bar. Every field is static, so there
 * is one copy for the whole process, and it lasts as long as the process does. Reference fields
 * without an initializer start as null and stay null until they are assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

static partial class Gui
{
    static Form form;
    static TabControl tabs;
    static TextBox mediaBox, searchBox, modName;
    static CheckBox textOnly;
    static ListBox packList;
    static FlowLayoutPanel cards;
    static Label status, mediaLabel, destLabel, uiLabel, projLabel;
    static Button browse, build, openProj;
    static RadioButton asMod, asLang;
    static ComboBox langBox, uiBox;
    static string exeDir, projectDir, iniPath;
    static PackInfo current;
    static Pack2D currentPack;
    /// <summary>
    /// These are the only public fields here, so code outside Gui can read and set them directly.
    /// </summary>
    public static string TestModel, TestShot;
    /// <summary>
    /// Looks up key k in the entry of L that ui selects. If that entry lacks the key, it reads the
    /// key from the "pt" entry instead. String.Format runs only when arguments are given, so a text
    /// with braces comes back unchanged when called with just a key. For example, T("x") returns
    /// the stored text as is, while T("x", 3) fills placeholder {0} with 3.
    /// </summary>
    static string T(string k, params object[] a) {
        string r;
        if (!L[ui].TryGetValue(k, out r)) r = L["pt"][k];
        return a.Length > 0 ? String.Format(r, a) : r;
    }
static Panel aePanel;
    static Button aeToggle;
    static ListBox aeBones;
    static NumericUpDown aeRx, aeRy, aeRz, aeReach;
    static CheckBox aeAll, aeKids, aeShowJoints;
    static Label aeInfo;
    static Humanoid.Clip aeClip;
    static int[] aeJoints;

    // Editor de malha
    static GlView edView;
    static CheckedListBox edParts;
    static Label edInfo;
    static Button openEditor;
    static EditModel edModel;
    static PackInfo edPack;
    static bool edDirty, edSym, edSolid;
    /// <summary>
    /// Unlike most fields here, edMode starts with a value ('G'), so reading it before the editor
    /// is opened yields that character rather than a default '\0'.
    /// </summary>
    static char edMode = 'G';
    static double edDx, edDy;
    static Dictionary<int, float[]> edStart;
    static float[] edPivotAt;
    static TabPage edPage;
    static FlowLayoutPanel edToolbar, edPanel;
    static TabControl edTabs;
    static EditModel edOther;
    static PackInfo edOtherPack;
    static CheckedListBox edOtherParts;
    static ComboBox edOtherBox;
    static bool edSculpt;
    /// <summary>
    /// Each int key maps to a tuple of an int, a byte array and a list of int lists. The field has
    /// no initializer, so code must assign it before adding entries.
    /// </summary>
    static Dictionary<int, Tuple<int, byte[], List<List<int>>>> edStroke;
    static Dictionary<int, float[]> edStrokeBox;
    static float edFlatY;
    /// <summary>
    /// This is created at type load, unlike the other collections here, so it is not null before
    /// any model is opened. Opening a model sets it to null until its images are reloaded.
    /// </summary>
    static Dictionary<string, MdlFile.Img> edImgCache = new Dictionary<string, MdlFile.Img>();
    static bool edVisPending, edLoading;
    static Button edPlayBtn, edObjBtn;
    static Dictionary<int, Dictionary<int, float[]>> edStartOthers;
    static TextBox impFile, impName, impLog;
    static ComboBox impBase;
    static CheckedListBox impMeshes;
    static ComboBox impFollowBox, impShadeBox;
    static CheckBox impSplitLegs;
    static NumericUpDown impSpread, impLegs, impArms;
    static ComboBox impMoveOf;
    static float impCrotch, impCx;
    static bool impHaveCrotch, impOptionSetting;
    static DataGridView impTex;
    static PictureBox impPreview, impAtlas;
    static Button impPick, impBuild, impInstall, impOpen;
    static Label impInfo;
    static string impOut;
    static GlView impView;
    static CheckBox impFatherBody, impFatherSkel;
    /// <summary>
    /// Only the array type is declared here, not its length. Indexing it requires that an array has
    /// been assigned first.
    /// </summary>
    static NumericUpDown[] impXform;
    static bool impXformSetting;
    static Outfit.Alignment impAlign;
    static float[] impFatherTris, impFatherLines;
    static Cpk[] impCpks;
    /// <summary>
    /// Stored next to impCpks, this string pairs a media path with the loaded Cpk array.
    /// </summary>
    static string impCpksMedia;
    static RadioButton impShowSrc, impShowTex, impShowGame;
    static ComboBox impAnims;
    static CheckBox impBones;
    static Label impViewInfo;
    static Timer impAnimTimer;
    static float impAnimAt;
    static float[] impSrcJoints;
    static List<MdlFile.MeshPart> impGameParts;
    static Dictionary<string, MdlFile.Img> impGameImgs;
    static Skeleton impGameSkel;
    static bool impBusy;
    static ListBox modelList;
    static bool impSceneShown;
    static TextBox modelSearch;
    static ComboBox modelKind;
    static GlView preview;
    static FlowLayoutPanel modelCards;
    static Label modelInfo;
    static Button exportObj, importObj, resetView, playAs;
    static MdlFile curModel;
    static Pack2D curModelTex;
    static List<MdlFile.MeshPart> curParts;
    static bool sceneFresh;
    static Dictionary<string, PackInfo> libIndex;
    static Panel animBar;
    static ComboBox animList;
    static Button animPlay;
    static TrackBar animFrame;
    static Label animInfo;
    static CheckBox animMove;
    static Timer animTimer;
    static Skeleton curSkel;
    static Dictionary<string, MdlFile.Img> curImgs;
    /// <summary>
    /// animAt is a float position, and animPlaying and animSetting are separate flags that can each
    /// be set on their own.
    /// </summary>
    static float animAt;
    static bool animPlaying, animSetting;
}
