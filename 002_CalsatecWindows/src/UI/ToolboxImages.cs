/// <summary>
/// Finds the embedded images: it stands in the global namespace, so a resource name given with it
/// is the full manifest resource name, such as "Calsatec.Windows.Images.frame00.png".
/// </summary>
internal class ToolboxImages
{
}
