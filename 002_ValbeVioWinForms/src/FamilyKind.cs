namespace ValbeVio.WinForms;

/// <summary>
/// Calculator families.
/// </summary>
public enum FamilyKind
{
	/// <summary>
	/// Values run from zero in declaration order; reordering renumbers later members.
	/// </summary>
	Classic,
	Woodstock,
	WoodstockAll,
	HP67,
	HP19C,
	Topcat,
	Spice,
	HP41,
	Voyager,
	Pioneer,
	HP01
}
