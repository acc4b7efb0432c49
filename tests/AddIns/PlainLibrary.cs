/// <summary>
/// A library without add-ins.
/// </summary>
public class PlainLibrary
{
}
