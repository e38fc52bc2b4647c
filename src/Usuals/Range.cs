namespace Usuals
{
  /// <summary>
  /// A range of values (only aliased by the gallery).
  /// </summary>
  public class Range
  {
  }
}
