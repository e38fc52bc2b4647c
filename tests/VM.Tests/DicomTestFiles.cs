/*
 * Builds small DICOM Part-10 files for the tests, and provides the folder, threading and polling
 * helpers the view-model tests share. DicomBuilder collects elements by tag. Encode writes them in
 * ascending tag order, using explicit or implicit VR and defined or undefined sequence lengths.
 * Save adds the preamble, the DICM marker and a one-element meta group. TestPatient chains builder
 * calls into a CT series, structure set, plan, dose and RT image that point to each other through
 * UIDs derived from the patient ID and one shared frame of reference.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DM;

namespace VM.Tests
{
  /// <summary>
  /// Writes small DICOM Part-10 files for the tests.
  /// </summary>
  public class DicomBuilder
  {
    /// <summary>
    /// Keyed by the full group-and-element tag, so Encode emits elements in ascending tag order as
    /// DICOM requires; each value pairs the VR with a string, byte[] or DicomBuilder[] payload.
    /// </summary>
    private readonly SortedDictionary<uint, Tuple<string, object>> mElements = new SortedDictionary<uint, Tuple<string, object>>();

    /// <summary>
    /// Setting a tag that is already present replaces its VR and value, so the last call for a tag
    /// wins; returns this so calls chain.
    /// </summary>
    public DicomBuilder Set(uint _tag, string _vr, object _value)
    {
      mElements[_tag] = Tuple.Create(_vr, _value);
      return this;
    }

    public DicomBuilder Str(uint _tag, string _value, string _vr = "LO") => Set(_tag, _vr, _value);

    /// <summary>
    /// Joins the values with backslashes in invariant culture, e.g. 1 and 0.5 become 1\0.5, five
    /// characters that WriteElement pads to six with a space.
    /// </summary>
    public DicomBuilder Nums(uint _tag, params double[] _values) => Set(_tag, "DS", string.Join("\\", _values.Select(v => v.ToString(CultureInfo.InvariantCulture))));

    /// <summary>
    /// Truncates to 16 bits and uses BitConverter's byte order, which is little-endian on the usual
    /// platforms and matches the little-endian transfer syntaxes used here.
    /// </summary>
    public DicomBuilder US(uint _tag, int _value) => Set(_tag, "US", BitConverter.GetBytes((ushort)_value));

    /// <summary>
    /// Each builder becomes one sequence item, encoded recursively with the same VR and length
    /// options as its parent.
    /// </summary>
    public DicomBuilder Seq(uint _tag, params DicomBuilder[] _items) => Set(_tag, "SQ", _items);

    /// <summary>
    /// Nested items get the same _explicit and _undefined_lengths values as this data set, so one
    /// call fixes the encoding of the whole tree.
    /// </summary>
    public byte[] Encode(bool _explicit, bool _undefined_lengths)
    {
      var stream = new MemoryStream();
      foreach (var element in mElements)
      {
        WriteElement(stream, element.Key, element.Value.Item1, element.Value.Item2, _explicit, _undefined_lengths);
      }
      return stream.ToArray();
    }

    private static void WriteElement(Stream _stream, uint _tag, string _vr, object _value, bool _explicit, bool _undefined)
    {
      var writer = new BinaryWriter(_stream);
      // BinaryWriter writes little-endian, so the tag goes out as group then element, each two
      // bytes with the low byte first.
      writer.Write((ushort)(_tag >> 16));
      writer.Write((ushort)(_tag & 0xFFFF));
      byte[] bytes;
      // A sequence is encoded into a separate buffer first because a defined-length SQ header
      // needs the total byte count of its items.
      if (_value is DicomBuilder[] items)
      {
        var content = new MemoryStream();
        var content_writer = new BinaryWriter(content);
        foreach (var item in items)
        {
          byte[] item_bytes = item.Encode(_explicit, _undefined);
          content_writer.Write((ushort)0xFFFE); content_writer.Write((ushort)0xE000);
          // Each item starts with the item tag (FFFE,E000). With undefined lengths its length is
          // 0xFFFFFFFF and an item delimiter (FFFE,E00D) of length zero closes it; otherwise the
          // length is the item's byte count.
          content_writer.Write(_undefined ? 0xFFFFFFFF : (uint)item_bytes.Length);
          content_writer.Write(item_bytes);
          if (_undefined)
          {
            content_writer.Write((ushort)0xFFFE); content_writer.Write((ushort)0xE00D); content_writer.Write(0u);
          }
        }
        if (_undefined)
        {
          // With undefined lengths the sequence delimiter (FFFE,E0DD) follows the last item; an
          // empty sequence then holds only this delimiter.
          content_writer.Write((ushort)0xFFFE); content_writer.Write((ushort)0xE0DD); content_writer.Write(0u);
        }
        bytes = content.ToArray();
        WriteHeader(writer, "SQ", _undefined ? 0xFFFFFFFF : (uint)bytes.Length, _explicit);
        writer.Write(bytes);
        return;
      }
      // Any value other than byte[] is cast to string and encoded as ASCII, so a payload of
      // another type throws here.
      bytes = _value as byte[] ?? Encoding.ASCII.GetBytes((string)_value);
      if (bytes.Length % 2 == 1)
      {
        bytes = bytes.Concat(new[] { _vr == "UI" || _vr == "OB" ? (byte)0 : (byte)' ' }).ToArray();
      }
      WriteHeader(writer, _vr, (uint)bytes.Length, _explicit);
      writer.Write(bytes);
    }

    /// <summary>
    /// Writes the part of the element header that follows the tag.
    /// </summary>
    private static void WriteHeader(BinaryWriter _writer, string _vr, uint _length, bool _explicit)
    {
      if (!_explicit)
      {
        // Implicit VR has no VR characters, only a four-byte length.
        _writer.Write(_length);
        return;
      }
      _writer.Write(Encoding.ASCII.GetBytes(_vr));
      // These VRs use the long explicit form: two reserved zero bytes and a four-byte length. Only
      // this form can carry the undefined length 0xFFFFFFFF.
      if (new[] { "OB", "OW", "SQ", "UN", "UT", "OF" }.Contains(_vr))
      {
        _writer.Write((ushort)0);
        _writer.Write(_length);
      }
      else
      {
        // The short explicit form stores the length in two bytes, so values written this way must
        // be shorter than 65536 bytes.
        _writer.Write((ushort)_length);
      }
    }

    /// <summary>
    /// Writes the file with preamble and file meta group.
    /// </summary>
    public void Save(string _path, string _transfer_syntax = DicomReader.ExplicitVRLittleEndian, bool _undefined_lengths = true)
    {
      // The meta group holds only the transfer syntax UID (0002,0010) and is always explicit VR
      // with defined lengths, whatever the data set uses.
      var meta = new DicomBuilder().Str(0x00020010, _transfer_syntax, "UI");
      var stream = new MemoryStream();
      // A 128-byte zero preamble followed by the DICM marker forms the Part-10 file prefix.
      stream.Write(new byte[128], 0, 128);
      stream.Write(Encoding.ASCII.GetBytes("DICM"), 0, 4);
      byte[] meta_bytes = meta.Encode(true, false);
      stream.Write(meta_bytes, 0, meta_bytes.Length);
      // The data set is written in explicit VR for every transfer syntax except implicit VR little
      // endian.
      byte[] data = Encode(_transfer_syntax != DicomReader.ImplicitVRLittleEndian, _undefined_lengths);
      stream.Write(data, 0, data.Length);
      // Creates the parent folder so callers can write into folders that do not exist yet; _path
      // must therefore include a directory part.
      Directory.CreateDirectory(Path.GetDirectoryName(_path));
      File.WriteAllBytes(_path, stream.ToArray());
    }
  }

  /// <summary>
  /// A patient's CT series, structure set, plan, dose and RT image, written into a folder.
  /// The CT has 3 slices of 4 x 4 pixels (1 mm) at z = 0, 2, 4; the dose grid covers the
  /// same volume with 5 x 5 x 3 points (1 mm, frames at z = 0, 2, 4), dose = x + 10 z cGy scaled
  /// by 0.01 to Gy; the ROI "PTV" is a 2 x 2 mm square on each slice.
  /// </summary>
  public class TestPatient
  {
    /// <summary>
    /// Frame of reference UID shared by the CT, the structure set and the dose, so all three lie in
    /// one coordinate system.
    /// </summary>
    public const string FOR = "1.2.3.9";

    public TestPatient(string _folder, string _id = "P1", string _name = "Doe^John")
    {
      Folder = _folder;
      ID = _id;
      Name = _name;
    }

    public string Folder { get; }
    public string ID { get; }
    public string Name { get; }
    /// <summary>
    /// UIDs are built from the patient ID, so patients with different IDs never share object UIDs;
    /// e.g. ID P1 gives the plan UID 1.2.3.P1.10.
    /// </summary>
    public string PlanUID => "1.2.3." + ID + ".10";
    public string StructureSetUID => "1.2.3." + ID + ".20";
    public string DoseUID => "1.2.3." + ID + ".30";
    public string RTImageUID => "1.2.3." + ID + ".40";
    public string SeriesUID => "1.2.3." + ID + ".50";
    /// <summary>
    /// Concatenates the series and slice digits, e.g. slice 2 of series 1 gives 1.2.3.P1.612 for
    /// patient P1; with single-digit series and slice numbers the UIDs stay distinct.
    /// </summary>
    public string ImageUID(int _slice, int _series = 0) => "1.2.3." + ID + ".6" + _series + _slice;

    /// <summary>
    /// Returns a new builder holding the patient, study, modality, instance UID and creation date
    /// and time elements that every object shares; callers chain their own elements onto it.
    /// </summary>
    public DicomBuilder Common(string _modality, string _sop_uid)
    {
      return new DicomBuilder()
        .Str(DicomTags.PatientName, Name, "PN").Str(DicomTags.PatientID, ID)
        .Str(DicomTags.PatientBirthDate, "19700101", "DA")
        .Str(DicomTags.Modality, _modality, "CS").Str(DicomTags.SOPInstanceUID, _sop_uid, "UI")
        .Str(DicomTags.StudyInstanceUID, "1.2.3." + ID, "UI")
        .Str(DicomTags.InstanceCreationDate, "20240102", "DA").Str(DicomTags.InstanceCreationTime, "101500", "TM");
    }

    public void WriteCT(string _transfer_syntax = DicomReader.ExplicitVRLittleEndian, int _series = 0)
    {
      // Each slice holds 16 signed pixels with value i * 10 + slice. For example, pixel 5 of slice
      // 2 is 52, which the rescale intercept of -1000 and slope of 1 turn into -948 HU.
      for (int slice = 0; slice < 3; slice++)
      {
        var pixels = new byte[16 * 2];
        for (int i = 0; i < 16; i++)
        {
          BitConverter.GetBytes((short)(i * 10 + slice)).CopyTo(pixels, i * 2);
        }
        // Each series gets its own series UID (SeriesUID plus the series digit) and series number
        // 3 + _series. Files are named CT plus series plus slice, e.g. CT12.dcm for slice 2 of
        // series 1. Slices lie 2 mm apart along z.
        Common("CT", ImageUID(slice, _series))
          .Str(DicomTags.SeriesInstanceUID, SeriesUID + _series, "UI").Str(DicomTags.SeriesNumber, (3 + _series).ToString(), "IS")
          .Str(DicomTags.SeriesDescription, "Planning CT").Str(DicomTags.FrameOfReferenceUID, FOR, "UI")
          .Nums(DicomTags.ImagePositionPatient, 0, 0, slice * 2).Nums(DicomTags.ImageOrientationPatient, 1, 0, 0, 0, 1, 0)
          .Nums(DicomTags.PixelSpacing, 1, 1).US(DicomTags.Rows, 4).US(DicomTags.Columns, 4)
          .US(DicomTags.BitsAllocated, 16).US(DicomTags.PixelRepresentation, 1)
          .Nums(DicomTags.RescaleIntercept, -1000).Nums(DicomTags.RescaleSlope, 1)
          .Set(DicomTags.PixelData, "OW", pixels)
          .Save(Path.Combine(Folder, "CT" + _series + slice + ".dcm"), _transfer_syntax);
      }
    }

    public void WriteStructureSet()
    {
      // One closed 2 x 2 mm square per slice, with corners (1,1), (3,1), (3,3) and (1,3) at z = 0,
      // 2 and 4; each contour references its slice image of CT series 0.
      var contours = Enumerable.Range(0, 3).Select(slice => new DicomBuilder()
        .Str(DicomTags.ContourGeometricType, "CLOSED_PLANAR", "CS")
        .Nums(DicomTags.ContourData, 1, 1, slice * 2, 3, 1, slice * 2, 3, 3, slice * 2, 1, 3, slice * 2)
        .Seq(DicomTags.ContourImageSequence, new DicomBuilder().Str(DicomTags.ReferencedSOPInstanceUID, ImageUID(slice), "UI"))).ToArray();
      // ROI 1 (PTV) carries the contours, while ROI 2 (Lung) has a color and an observation but no
      // contour sequence. The referenced frame-of-reference tree lists the three series-0 images.
      Common("RTSTRUCT", StructureSetUID)
        .Str(DicomTags.StructureSetLabel, "SS1", "SH").Str(DicomTags.StructureSetDate, "20240103", "DA")
        .Seq(DicomTags.ReferencedFrameOfReferenceSequence, new DicomBuilder().Str(DicomTags.FrameOfReferenceUID, FOR, "UI")
          .Seq(DicomTags.RTReferencedStudySequence, new DicomBuilder()
            .Seq(DicomTags.RTReferencedSeriesSequence, new DicomBuilder()
              .Seq(DicomTags.ContourImageSequence, Enumerable.Range(0, 3).Select(slice => new DicomBuilder().Str(DicomTags.ReferencedSOPInstanceUID, ImageUID(slice), "UI")).ToArray()))))
        .Seq(DicomTags.StructureSetROISequence,
          new DicomBuilder().Str(DicomTags.ROINumber, "1", "IS").Str(DicomTags.ROIName, "PTV"),
          new DicomBuilder().Str(DicomTags.ROINumber, "2", "IS").Str(DicomTags.ROIName, "Lung"))
        .Seq(DicomTags.ROIContourSequence,
          new DicomBuilder().Str(DicomTags.ReferencedROINumber, "1", "IS").Str(DicomTags.ROIDisplayColor, "255\\0\\0", "IS").Seq(DicomTags.ContourSequence, contours),
          new DicomBuilder().Str(DicomTags.ReferencedROINumber, "2", "IS").Str(DicomTags.ROIDisplayColor, "0\\0\\255", "IS"))
        .Seq(DicomTags.RTROIObservationsSequence,
          new DicomBuilder().Str(DicomTags.ReferencedROINumber, "1", "IS").Str(DicomTags.RTROIInterpretedType, "PTV", "CS"),
          new DicomBuilder().Str(DicomTags.ReferencedROINumber, "2", "IS").Str(DicomTags.RTROIInterpretedType, "ORGAN", "CS"))
        .Save(Path.Combine(Folder, "RS.dcm"));
    }

    public void WritePlan(bool _with_beams = true)
    {
      var plan = Common("RTPLAN", PlanUID)
        .Str(DicomTags.RTPlanLabel, "Plan1", "SH").Str(DicomTags.RTPlanName, "Prostate").Str(DicomTags.RTPlanDescription, "boost", "ST")
        .Str(DicomTags.RTPlanDate, "20240104", "DA").Str(DicomTags.RTPlanTime, "120000", "TM").Str(DicomTags.PlanIntent, "CURATIVE", "CS")
        .Str(DicomTags.ApprovalStatus, "APPROVED", "CS").Str(DicomTags.ReviewerName, "Smith^Anna", "PN")
        .Seq(DicomTags.ReferencedStructureSetSequence, new DicomBuilder().Str(DicomTags.ReferencedSOPInstanceUID, StructureSetUID, "UI"));
      // Without beams the plan has no BeamSequence element at all, rather than an empty one.
      if (_with_beams)
      {
        // Beam 1 is a static AP beam; beam 2 is a dynamic arc with a single clockwise control
        // point.
        plan.Seq(DicomTags.BeamSequence,
          new DicomBuilder().Str(DicomTags.BeamNumber, "1", "IS").Str(DicomTags.BeamName, "AP").Str(DicomTags.BeamType, "STATIC", "CS").Str(DicomTags.RadiationType, "PHOTON", "CS"),
          new DicomBuilder().Str(DicomTags.BeamNumber, "2", "IS").Str(DicomTags.BeamName, "Arc").Str(DicomTags.BeamType, "DYNAMIC", "CS").Str(DicomTags.RadiationType, "PHOTON", "CS")
            .Seq(DicomTags.ControlPointSequence, new DicomBuilder().Str(DicomTags.GantryRotationDirection, "CW", "CS")));
      }
      plan.Save(Path.Combine(Folder, "RP.dcm"));
    }

    /// <summary>
    /// Writes the dose; the stored values (cGy) come from _value(x, y, frame), x + 10 frame Gy by
    /// default, on a grid whose first point is at (_origin_x, 0, 0).
    /// </summary>
    public void WriteDose(Func<int, int, int, int> _value = null, double _origin_x = 0)
    {
      // The default stores x * 100 + z * 1000, which the grid scaling of 0.01 turns into x + 10 z
      // Gy; e.g. x = 3 on frame 2 stores 2300 for 23 Gy. Values are cast to ushort, so they wrap
      // outside 0 to 65535.
      _value = _value ?? ((x, y, z) => x * 100 + z * 1000);
      var pixels = new byte[5 * 5 * 3 * 2];
      // Frames are stored one after another, each row by row: point (x, y, z) lands at byte ((z *
      // 5 + y) * 5 + x) * 2, e.g. (3, 1, 2) at byte 116.
      for (int z = 0; z < 3; z++)
        for (int y = 0; y < 5; y++)
          for (int x = 0; x < 5; x++)
            BitConverter.GetBytes((ushort)_value(x, y, z)).CopyTo(pixels, ((z * 5 + y) * 5 + x) * 2);
      // The grid origin is (_origin_x, 0, 0) and the frame offsets 0, 2 and 4 put the frames at
      // the CT slice positions. Pixel representation 0 marks the stored values as unsigned. The
      // dose references the plan by PlanUID.
      Common("RTDOSE", DoseUID)
        .Str(DicomTags.FrameOfReferenceUID, FOR, "UI").Str(DicomTags.DoseUnits, "GY", "CS").Str(DicomTags.DoseType, "PHYSICAL", "CS")
        .Str(DicomTags.DoseSummationType, "PLAN", "CS").Str(DicomTags.DoseComment, "total")
        .Nums(DicomTags.ImagePositionPatient, _origin_x, 0, 0).Nums(DicomTags.ImageOrientationPatient, 1, 0, 0, 0, 1, 0)
        .Nums(DicomTags.PixelSpacing, 1, 1).US(DicomTags.Rows, 5).US(DicomTags.Columns, 5).Str(DicomTags.NumberOfFrames, "3", "IS")
        .Nums(DicomTags.GridFrameOffsetVector, 0, 2, 4).Nums(DicomTags.DoseGridScaling, 0.01)
        .US(DicomTags.BitsAllocated, 16).US(DicomTags.PixelRepresentation, 0)
        .Seq(DicomTags.ReferencedRTPlanSequence, new DicomBuilder().Str(DicomTags.ReferencedSOPInstanceUID, PlanUID, "UI"))
        .Set(DicomTags.PixelData, "OW", pixels)
        .Save(Path.Combine(Folder, "RD.dcm"));
    }

    public void WriteRTImage()
    {
      // The RT image carries labels and a plan reference but no pixel data.
      Common("RTIMAGE", RTImageUID)
        .Str(DicomTags.RTImageLabel, "DRR AP", "SH").Str(DicomTags.RTImageDescription, "setup", "ST").Str(DicomTags.ImageType, "DERIVED\\SECONDARY\\DRR", "CS")
        .Seq(DicomTags.ReferencedRTPlanSequence, new DicomBuilder().Str(DicomTags.ReferencedSOPInstanceUID, PlanUID, "UI"))
        .Save(Path.Combine(Folder, "RI.dcm"));
    }

    public void WriteAll()
    {
      // Writes series 0 only; tests that need a second series call WriteCT again with _series 1.
      WriteCT();
      WriteStructureSet();
      WritePlan();
      WriteDose();
      WriteRTImage();
    }
  }

  /// <summary>
  /// A temporary folder removed after the test. Creating it also leaves the test thread without a
  /// synchronization context (the test runner installs one), so the dispatched event wrappers of
  /// the view models call their handlers inline, as they do where no UI thread exists.
  /// </summary>
  public class TempFolder : IDisposable
  {
    /// <summary>
    /// A new GUID per instance (32 hex digits, no hyphens) gives each test its own folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vmtests-" + Guid.NewGuid().ToString("N"));

    public TempFolder()
    {
      System.Threading.SynchronizationContext.SetSynchronizationContext(null);
      Directory.CreateDirectory(Path);
    }

    /// <summary>
    /// Returns the path of a file or subfolder inside the temporary folder without creating it.
    /// </summary>
    public string Sub(string _name) => System.IO.Path.Combine(Path, _name);

    public void Dispose()
    {
      // Deletes recursively. An IOException, e.g. from a file still held open, is ignored so
      // cleanup does not fail the test; other exceptions still propagate.
      try { Directory.Delete(Path, true); } catch (IOException) { }
    }
  }
}

namespace VM.Tests
{
  /// <summary>
  /// A thread with a synchronization context that runs what is posted to it one after the other,
  /// as the UI thread does: async view-model code started here continues here.
  /// </summary>
  public class UiThread : System.Threading.SynchronizationContext, IDisposable
  {
    public UiThread()
    {
      // The worker installs this context on itself, so awaits in code it runs resume through Post
      // on the same thread.
      mThread = new System.Threading.Thread(() =>
      {
        SetSynchronizationContext(this);
        // Runs queued actions one at a time in posting order and blocks while the queue is empty.
        // The loop ends once Dispose has completed adding and the queue is drained.
        foreach (var work in mQueue.GetConsumingEnumerable())
        {
          work();
        }
      }) { IsBackground = true };
      mThread.Start();
    }

    /// <summary>
    /// Queues the callback instead of running it on the caller's thread; continuations captured on
    /// this thread come back this way.
    /// </summary>
    public override void Post(System.Threading.SendOrPostCallback _callback, object _state)
    {
      mQueue.Add(() => _callback(_state));
    }

    /// <summary>
    /// Runs the function there and waits for its result.
    /// </summary>
    public T Run<T>(Func<T> _function)
    {
      var result = new System.Threading.Tasks.TaskCompletionSource<T>();
      mQueue.Add(() => result.SetResult(_function()));
      return result.Task.Result;
    }

    public void Dispose()
    {
      // Stops accepting work; actions already queued still run before the loop exits, and the
      // thread is not joined.
      mQueue.CompleteAdding();
    }

    private readonly System.Collections.Concurrent.BlockingCollection<Action> mQueue = new System.Collections.Concurrent.BlockingCollection<Action>();
    private readonly System.Threading.Thread mThread;
  }
}

namespace VM.Tests
{
  /// <summary>
  /// The folder dialog answered by the test: a path, or null for a cancelled choice.
  /// </summary>
  public class FolderChoice : VM.Services_UI.ISelectFolder
  {
    public FolderChoice(string _path)
    {
      mPath = _path;
    }

    /// <summary>
    /// Ignores the initial directory and returns the same answer on every call.
    /// </summary>
    public string GetFolderPath(string _initial_directory) => mPath;

    /// <summary>
    /// Duplicate-folder notifications are ignored.
    /// </summary>
    public void FoldersAreDuplicated() { }

    private readonly string mPath;
  }

  public static class Wait
  {
    /// <summary>
    /// Waits up to five seconds for work on other threads to reach the condition.
    /// </summary>
    public static void Until(Func<bool> _condition)
    {
      // Polls every 10 ms, at most 500 times, and stops as soon as the condition holds.
      for (int i = 0; i < 500 && !_condition(); i++)
      {
        System.Threading.Thread.Sleep(10);
      }
      // Checks once more after the last sleep, so a condition that turns true during the final
      // wait still passes; otherwise the test fails here.
      Xunit.Assert.True(_condition());
    }
  }
}
