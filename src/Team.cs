/// <summary>
/// Two sides; Player, being zero, is the default Team value.
/// </summary>
public enum Team
{
	Player,
	Enemy
}
