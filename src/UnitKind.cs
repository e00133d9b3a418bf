/// <summary>
/// Seven unit kinds; Villager, being zero, is the default UnitKind value.
/// </summary>
public enum UnitKind
{
	Villager,
	Scout,
	Raider,
	FishingBoat,
	Shochet,
	Rov,
	Dayan
}
