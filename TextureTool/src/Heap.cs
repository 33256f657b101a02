/*
 * Plain data holders: Heap groups a list of HeapRec entries with their offsets, sizes and tags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

public class HeapRec { public string Tag; public uint A, B, Off, Size, C, D, E; public int Pos; }

public class Heap { public int Start, NameBase, HeaderBase; public List<HeapRec> Recs = new List<HeapRec>(); public int Count; }
