using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Foliage;

/// <summary>One generated tree: where it stands, what it is, and how it looks.</summary>
public readonly record struct TreePlacement(
	TreeId Id,
	Vector3 Position,
	int MeshIndex,
	float Yaw,
	float Scale,
	(float R, float G, float B) Tint,
	float Ao,
	float WindPhase)
{
	/// <summary>How much of a sapling's foliage is thinned away.</summary>
	public const float SaplingLeafThinning = 0.5f;

	/// <summary>The tree's height in metres.</summary>
	public float Height => Scale * TreeMaterial.HeightOf(MeshIndex);

	/// <summary>The life stage its scale reads as.</summary>
	public TreeStage Stage => TreeLifecycle.StageOf(Scale);

	/// <summary>
	/// This reads the mesh only. Stage comes from scale and never reads as Dead.
	/// </summary>
	public bool IsDead => TreeMaterial.IsDead(MeshIndex);

	/// <summary>An elder leafy tree stands bare.</summary>
	public bool Bare => Stage == TreeStage.Elder && TreeMaterial.IsLeafy(MeshIndex);

	/// <summary>
	/// Only a tree whose scale is under 0.7 loses half its foliage.
	/// </summary>
	public float LeafThinning => Stage == TreeStage.Sapling ? SaplingLeafThinning : 0f;

	public bool HasNeedles => TreeMaterial.IsConifer(MeshIndex);

	/// <summary>Whether broad leaves show: not on conifers, bare, sapling or dead trees, nor in winter.</summary>
	public bool HasLeaves =>
		TreeMaterial.IsLeafy(MeshIndex)
		&& !TreeMaterial.IsConifer(MeshIndex)
		&& !Bare
		&& Stage != TreeStage.Sapling
		&& Stage != TreeStage.Dead
		&& TimeManager.Instance?.CurrentSeason != Season.Winter;

	/// <summary>
	/// A dead mesh is always named dead, whatever stage its shrunken scale reads as.
	/// </summary>
	public string DisplayName => TreeLifecycle.DisplayName(Stage, MeshIndex);
}
