/// <summary>
/// Sixteen building kinds, numbered from zero in the declared order.
/// </summary>
public enum BuildKind
{
	TownCenter,
	House,
	StoneHouse,
	Granary,
	Mill,
	Synagogue,
	Tower,
	Palisade,
	Market,
	Mikveh,
	Gate,
	BeisMedrash,
	Dock,
	Farm,
	ShochetHouse,
	BeisDin
}
