/// <summary>
/// Four resource kinds; Wood is zero, followed by Stone, Grain and Silver.
/// </summary>
public enum Res
{
	Wood,
	Stone,
	Grain,
	Silver
}
