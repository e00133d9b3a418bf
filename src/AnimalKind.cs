/// <summary>
/// Two animal kinds as enum values, Sheep (zero) and Cow (one).
/// </summary>
public enum AnimalKind
{
	Sheep,
	Cow
}
