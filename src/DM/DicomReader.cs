/*
 * Parses DICOM Part-10 files into in-memory DicomDataset trees and offers typed reads of their
 * elements. DicomReader.Read checks the file marker, reads the file meta group in Explicit VR,
 * picks the dataset encoding from its transfer syntax, then calls ReadElement in a loop.
 * ReadElement recurses through ReadItems for sequences and uses SkipFragments for encapsulated
 * pixel data, and all of them advance one shared position through the byte array. Values are
 * stored as raw bytes, and DicomDataset's getters decode them on demand: text through GetString,
 * binary integers by VR in GetInt. Truncated or malformed files surface as exceptions that Read
 * turns into null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DM
{
  /// <summary>
  /// One element of a DICOM dataset: its VR, its raw value and, for a sequence, its items.
  /// </summary>
  public class DicomElement
  {
    /// <summary>
    /// Two-letter value representation; in Implicit VR files it comes from the reader's tables, or
    /// is "SQ" for sequences and "UN" otherwise.
    /// </summary>
    public string VR { get; set; }

    /// <summary>
    /// Raw little-endian bytes as stored; null for sequences and for encapsulated pixel data.
    /// </summary>
    public byte[] Value { get; set; }

    /// <summary>
    /// Set only for sequence elements, one dataset per item; null otherwise.
    /// </summary>
    public List<DicomDataset> Items { get; set; }
  }

  /// <summary>
  /// A DICOM dataset keyed by tag ((group &lt;&lt; 16) | element), with the typed reads that
  /// the data model needs.
  /// </summary>
  public class DicomDataset
  {
    /// <summary>
    /// A repeated tag overwrites the earlier element, because ReadElement assigns by key.
    /// </summary>
    public Dictionary<uint, DicomElement> Elements { get; } = new Dictionary<uint, DicomElement>();

    public bool Contains(uint _tag)
    {
      return Elements.ContainsKey(_tag);
    }

    public string GetString(uint _tag)
    {
      if (!Elements.TryGetValue(_tag, out DicomElement element) || element.Value == null)
      {
        return null;
      }
      // Text values are padded to even length with a space or NUL; trailing padding and leading
      // spaces are cut, so a UID read here compares equal to the constants in DicomReader.
      string text = Encoding.UTF8.GetString(element.Value).TrimEnd('\0', ' ').TrimStart(' ');
      // A value made only of padding counts as absent, like a missing tag.
      return text.Length == 0 ? null : text;
    }

    public string[] GetStrings(uint _tag)
    {
      // Multi-valued text is split on backslashes, e.g. "0.5\0.5" gives two parts; a missing tag
      // gives an empty array, never null.
      return GetString(_tag)?.Split('\\').Select(part => part.Trim()).ToArray() ?? new string[0];
    }

    public double[] GetDoubles(uint _tag)
    {
      // Empty parts are dropped, and parsing uses the invariant culture so a dot is always the
      // decimal separator; non-numeric text throws FormatException.
      return GetStrings(_tag).Where(part => part.Length > 0).Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
    }

    public double? GetDouble(uint _tag)
    {
      double[] values = GetDoubles(_tag);
      // Only the first value is used; a missing or empty tag gives null.
      return values.Length > 0 ? values[0] : (double?)null;
    }

    public int? GetInt(uint _tag)
    {
      if (!Elements.TryGetValue(_tag, out DicomElement element) || element.Value == null)
      {
        return null;
      }
      // Binary VRs are decoded from their bytes; any other VR, including UN from Implicit VR
      // files, is parsed as text.
      switch (element.VR)
      {
        case "US":
          // Only the first value of a multi-valued binary element is read; fewer bytes than the
          // type needs give null.
          return element.Value.Length >= 2 ? BitConverter.ToUInt16(element.Value, 0) : (int?)null;
        case "SS":
          return element.Value.Length >= 2 ? BitConverter.ToInt16(element.Value, 0) : (int?)null;
        case "UL":
        case "SL":
          return element.Value.Length >= 4 ? BitConverter.ToInt32(element.Value, 0) : (int?)null;
        default:
          double? value = GetDouble(_tag);
          // Text such as "12.5" is rounded with Math.Round's default to-even rule, giving 12.
          return value.HasValue ? (int)Math.Round(value.Value) : (int?)null;
      }
    }

    public DateTime? GetDateTime(uint _date_tag, uint _time_tag)
    {
      string date = GetString(_date_tag);
      // The date must be exactly eight digits in yyyyMMdd form; otherwise the result is null even
      // if the time is valid.
      if (date == null || !DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
      {
        return null;
      }
      string time = GetString(_time_tag);
      // A time shorter than HHMM is ignored and the date is returned at midnight; an unparsable
      // time has the same result.
      if (time != null && time.Length >= 4)
      {
        // The fraction is dropped and missing seconds are padded: "1430" becomes "143000", i.e.
        // 14:30:00, and "143005.25" becomes "143005".
        time = time.Split('.')[0].PadRight(6, '0');
        if (int.TryParse(time.Substring(0, 2), out int hours) && int.TryParse(time.Substring(2, 2), out int minutes) && int.TryParse(time.Substring(4, 2), out int seconds))
        {
          result = result.Add(new TimeSpan(hours, minutes, seconds));
        }
      }
      return result;
    }

    public byte[] GetBytes(uint _tag)
    {
      // Null both when the tag is absent and when the element holds a sequence or skipped pixel
      // fragments.
      return Elements.TryGetValue(_tag, out DicomElement element) ? element.Value : null;
    }

    public List<DicomDataset> GetSequence(uint _tag)
    {
      // Returns the element's own list, not a copy; a missing tag or a non-sequence element gives
      // a fresh empty list.
      return Elements.TryGetValue(_tag, out DicomElement element) && element.Items != null ? element.Items : new List<DicomDataset>();
    }
  }

  /// <summary>
  /// A DICOM Part-10 file: its transfer syntax and its dataset.
  /// </summary>
  public class DicomFile
  {
    public string TransferSyntaxUID { get; set; }

    public DicomDataset Dataset { get; set; }

    /// <summary>
    /// Pixels can be read only in the uncompressed little-endian transfer syntaxes.
    /// </summary>
    public bool PixelDataSupported
    {
      // Compressed syntaxes are still parsed by DicomReader, but their pixel data is skipped and
      // leaves no Value to decode.
      get { return TransferSyntaxUID == DicomReader.ImplicitVRLittleEndian || TransferSyntaxUID == DicomReader.ExplicitVRLittleEndian; }
    }
  }

  /// <summary>
  /// The project's own reader of DICOM Part-10 files: preamble, file meta group, and a dataset in
  /// Explicit or Implicit VR Little Endian, with nested sequences of defined or undefined length.
  /// Compressed transfer syntaxes are read the same way (their dataset is explicit little endian);
  /// their encapsulated pixel data is kept as is.
  /// </summary>
  public static class DicomReader
  {
    /// <summary>
    /// Compared with the trimmed meta value; the big-endian and deflated syntaxes make Read return
    /// null.
    /// </summary>
    public const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
    public const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
    public const string ExplicitVRBigEndian = "1.2.840.10008.1.2.2";
    public const string DeflatedExplicitVRLittleEndian = "1.2.840.10008.1.2.1.99";

    public const uint TransferSyntaxTag = 0x00020010;
    /// <summary>
    /// An undefined length on this tag means encapsulated fragments rather than a sequence.
    /// </summary>
    public const uint PixelDataTag = 0x7FE00010;

    /// <summary>
    /// Reads a file; null when it is no DICOM Part-10 file or its transfer syntax cannot be read.
    /// </summary>
    public static DicomFile Read(string _path)
    {
      try
      {
        byte[] data = File.ReadAllBytes(_path);
        // A Part-10 file starts with a 128-byte preamble followed by the four ASCII bytes DICM; a
        // shorter file, or one without these bytes, is rejected.
        if (data.Length < 132 || data[128] != 'D' || data[129] != 'I' || data[130] != 'C' || data[131] != 'M')
        {
          return null;
        }
        int position = 132;
        var meta = new DicomDataset();
        // Meta group elements have group 0x0002 and are always Explicit VR Little Endian, whatever
        // the dataset's syntax; the loop stops at the first element of another group.
        while (position + 4 <= data.Length && BitConverter.ToUInt16(data, position) == 0x0002)
        {
          ReadElement(data, ref position, meta, true);
        }
        // Without a transfer syntax element the dataset is assumed to be explicit little endian.
        string transfer_syntax = meta.GetString(TransferSyntaxTag) ?? ExplicitVRLittleEndian;
        if (transfer_syntax == ExplicitVRBigEndian || transfer_syntax == DeflatedExplicitVRLittleEndian)
        {
          // A big-endian byte order or a deflated stream cannot be parsed by the little-endian
          // byte reads below.
          return null;
        }
        var dataset = new DicomDataset();
        // Every syntax other than implicit, compressed ones included, is read as explicit VR.
        bool explicit_vr = transfer_syntax != ImplicitVRLittleEndian;
        // Eight bytes is the shortest element header, so fewer trailing bytes are ignored.
        while (position + 8 <= data.Length)
        {
          ReadElement(data, ref position, dataset, explicit_vr);
        }
        return new DicomFile { TransferSyntaxUID = transfer_syntax, Dataset = dataset };
      }
      catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is FormatException || ex is UnauthorizedAccessException || ex is IndexOutOfRangeException)
      {
        // Truncated or malformed data shows up as these exceptions, e.g. a length that runs past
        // the end of the array, and the file is then treated as unreadable.
        return null;
      }
    }

    /// <summary>
    /// In Explicit VR these VRs have two reserved bytes and a four-byte length; all others have a
    /// two-byte length.
    /// </summary>
    private static readonly HashSet<string> mLongLengthVRs = new HashSet<string> { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

    /// <summary>
    /// Sequences read in Implicit VR, where the VR is not written.
    /// </summary>
    private static readonly HashSet<uint> mSequenceTags = new HashSet<uint>
    {
      0x00081140, 0x00081115, 0x300A00B0, 0x300A0111, 0x300A0230, 0x300C0060, 0x300C0002, 0x300C0004, 0x300C0020,
      0x30060010, 0x30060012, 0x30060014, 0x30060016, 0x30060020, 0x30060039, 0x30060040, 0x30060080
    };

    /// <summary>
    /// Implicit VR files carry no VR, so these tags get a binary VR here and GetInt decodes them as
    /// integers instead of parsing text.
    /// </summary>
    private static readonly Dictionary<uint, string> mImplicitVRs = new Dictionary<uint, string>
    {
      { 0x00280010, "US" }, { 0x00280011, "US" }, { 0x00280100, "US" }, { 0x00280101, "US" }, { 0x00280103, "US" }, { 0x7FE00010, "OW" }
    };

    private static uint ReadTag(byte[] _data, int _position)
    {
      // Group first, then element, each little endian: the bytes 28 00 10 00 give 0x00280010.
      return ((uint)BitConverter.ToUInt16(_data, _position) << 16) | BitConverter.ToUInt16(_data, _position + 2);
    }

    private static void ReadElement(byte[] _data, ref int _position, DicomDataset _dataset, bool _explicit_vr)
    {
      uint tag = ReadTag(_data, _position);
      _position += 4;
      string vr;
      uint length;
      if (_explicit_vr)
      {
        vr = Encoding.ASCII.GetString(_data, _position, 2);
        // Header after the tag: long VRs take 2 VR bytes, 2 reserved bytes and a 4-byte length (8
        // bytes), and others take 2 VR bytes and a 2-byte length (4 bytes).
        if (mLongLengthVRs.Contains(vr))
        {
          length = BitConverter.ToUInt32(_data, _position + 4);
          _position += 8;
        }
        else
        {
          length = BitConverter.ToUInt16(_data, _position + 2);
          _position += 4;
        }
      }
      else
      {
        length = BitConverter.ToUInt32(_data, _position);
        _position += 4;
        // Sequence tags are recognised from the list, and a tag in neither table becomes UN.
        vr = mSequenceTags.Contains(tag) ? "SQ" : mImplicitVRs.TryGetValue(tag, out string known_vr) ? known_vr : "UN";
        // Here an undefined length can only mean a sequence, except on pixel data, where it marks
        // encapsulated fragments.
        if (length == 0xFFFFFFFF && tag != PixelDataTag)
        {
          vr = "SQ";
        }
      }

      var element = new DicomElement { VR = vr };
      // The second test also sends undefined-length elements of any explicit VR into item parsing.
      if (vr == "SQ" || (length == 0xFFFFFFFF && tag != PixelDataTag))
      {
        element.Items = ReadItems(_data, ref _position, length, _explicit_vr);
      }
      else if (length == 0xFFFFFFFF)
      {
        // Encapsulated pixel data: the fragments are skipped up to the sequence delimiter.
        SkipFragments(_data, ref _position);
      }
      else
      {
        // A length past the end of the data makes Array.Copy throw, and Read catches that.
        element.Value = new byte[length];
        Array.Copy(_data, _position, element.Value, 0, length);
        _position += (int)length;
      }
      // Sequence and skipped pixel elements are stored too, with Value left null.
      _dataset.Elements[tag] = element;
    }

    private static List<DicomDataset> ReadItems(byte[] _data, ref int _position, uint _length, bool _explicit_vr)
    {
      var items = new List<DicomDataset>();
      // For an undefined length there is no fixed end and the loop stops at the sequence
      // delimitation tag; for a defined length it stops at the current position plus that length.
      int end = _length == 0xFFFFFFFF ? _data.Length : _position + (int)_length;
      while (_position + 8 <= end)
      {
        uint tag = ReadTag(_data, _position);
        // Each item header is a tag followed by a four-byte length, eight bytes in all, whatever
        // the VR mode.
        uint item_length = BitConverter.ToUInt32(_data, _position + 4);
        _position += 8;
        // The sequence delimitation item ends an undefined-length sequence, and its header has
        // already been consumed.
        if (tag == 0xFFFEE0DD)
        {
          break;
        }
        var item = new DicomDataset();
        // An item of undefined length runs until its item delimitation tag, and a defined-length
        // item ends after its length.
        int item_end = item_length == 0xFFFFFFFF ? _data.Length : _position + (int)item_length;
        while (_position + 8 <= item_end)
        {
          if (ReadTag(_data, _position) == 0xFFFEE00D)
          {
            // The delimiter's eight bytes are skipped so that the next item header is read next.
            _position += 8;
            break;
          }
          // Nested elements recurse through ReadElement, so sequences inside items are read to any
          // depth.
          ReadElement(_data, ref _position, item, _explicit_vr);
        }
        items.Add(item);
      }
      return items;
    }

    private static void SkipFragments(byte[] _data, ref int _position)
    {
      // Each fragment, the offset table first, is an item header followed by its length in bytes,
      // and all of them are skipped.
      while (_position + 8 <= _data.Length)
      {
        uint tag = ReadTag(_data, _position);
        uint length = BitConverter.ToUInt32(_data, _position + 4);
        _position += 8;
        if (tag == 0xFFFEE0DD)
        {
          // Stops just after the sequence delimiter, which leaves the position at the next
          // element.
          return;
        }
        _position += (int)length;
      }
    }
  }
}
