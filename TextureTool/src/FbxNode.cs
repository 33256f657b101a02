/*
 * Represents a named tree node holding untyped values in P and child nodes looked up by name.
 */
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The indexer returns the first child with that name or null; All yields every match in list
/// order.
/// </summary>
public class FbxNode { public string Name; public List<object> P = new List<object>(); public List<FbxNode> Kids = new List<FbxNode>(); public FbxNode this[string n] { get { return Kids.FirstOrDefault(k => k.Name == n); } } public IEnumerable<FbxNode> All(string n) { return Kids.Where(k => k.Name == n); } }
