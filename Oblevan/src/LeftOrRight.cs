/// <summary>
/// Side selector with None as the zero default, then Left and Right.
/// </summary>
public enum LeftOrRight
{
    None = 0,
    Left,
    Right
}
