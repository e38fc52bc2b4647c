using System.Collections.Generic;
using System.Linq;

namespace BL
{
  /// <summary>
  /// DICOM person names (family^given^middle^prefix^suffix).
  /// </summary>
  public class PatientDBL : IPatientDBL
  {
    public void GetPatientNameParts(string _name, out PersonName _name_parts)
    {
      // Only the alphabetic representation, before any '=' of ideographic or phonetic ones.
      string[] parts = (_name ?? "").Split('=')[0].Split('^').Select(part => part.Trim()).ToArray();
      string Part(int _index) => _index < parts.Length ? parts[_index] : "";
      _name_parts = new PersonName
      {
        FamilyName = Part(0),
        GivenName = Part(1),
        MiddleName = Part(2),
        NamePrefix = Part(3),
        NameSuffix = Part(4)
      };
    }

    /// <summary>
    /// "Family Given M. Prefix Suffix": the middle name is shortened to its initial.
    /// </summary>
    public string ComposeFullNaturalPatientName(PersonName _name_parts)
    {
      string middle = _name_parts.MiddleName.Length > 0 ? _name_parts.MiddleName.Substring(0, 1) + "." : "";
      return string.Join(" ", new[] { _name_parts.FamilyName, _name_parts.GivenName, middle, _name_parts.NamePrefix, _name_parts.NameSuffix }.Where(part => part.Length > 0));
    }

    /// <summary>
    /// The PN form; trailing empty components are dropped ("Doe^John").
    /// </summary>
    public string ComposeFullDICOMPatientName(PersonName _name_parts)
    {
      var parts = new List<string> { _name_parts.FamilyName, _name_parts.GivenName, _name_parts.MiddleName, _name_parts.NamePrefix, _name_parts.NameSuffix };
      while (parts.Count > 0 && parts[parts.Count - 1].Length == 0)
      {
        parts.RemoveAt(parts.Count - 1);
      }
      return string.Join("^", parts);
    }
  }
}
