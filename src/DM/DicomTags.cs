/*
 * Names the DICOM tags that the data model reads. Each is written as (group << 16) | element, so
 * it matches the keys of DicomDataset.Elements and the values that DicomReader.ReadTag builds. How
 * a value is decoded depends on the getter used: GetString and GetDateTime for text, GetDoubles
 * for backslash-separated numbers, GetInt for integers and GetSequence for sequences.
 */
namespace DM
{
  /// <summary>
  /// The DICOM attributes the data model reads.
  /// </summary>
  public static class DicomTags
  {
    /// <summary>
    /// Multi-valued text, split on backslashes by GetStrings.
    /// </summary>
    public const uint ImageType = 0x00080008;
    /// <summary>
    /// Date and time tags come in pairs for GetDateTime, which takes the date from the first tag
    /// and the time from the second.
    /// </summary>
    public const uint InstanceCreationDate = 0x00080012;
    public const uint InstanceCreationTime = 0x00080013;
    public const uint SOPClassUID = 0x00080016;
    /// <summary>
    /// UIDs are padded with NUL to even length, and GetString trims that padding.
    /// </summary>
    public const uint SOPInstanceUID = 0x00080018;
    public const uint ContentDate = 0x00080023;
    public const uint ContentTime = 0x00080033;
    public const uint Modality = 0x00080060;
    public const uint SeriesDescription = 0x0008103E;
    public const uint ReferencedSOPInstanceUID = 0x00081155;
    public const uint PatientName = 0x00100010;
    public const uint PatientID = 0x00100020;
    public const uint PatientBirthDate = 0x00100030;
    public const uint StudyInstanceUID = 0x0020000D;
    public const uint SeriesInstanceUID = 0x0020000E;
    public const uint SeriesNumber = 0x00200011;
    /// <summary>
    /// PixelGrid.ReadGeometry reads this tag, ImageOrientationPatient and PixelSpacing through
    /// GetDoubles, which gives three, six and two numbers in a DICOM file.
    /// </summary>
    public const uint ImagePositionPatient = 0x00200032;
    public const uint ImageOrientationPatient = 0x00200037;
    public const uint FrameOfReferenceUID = 0x00200052;
    public const uint NumberOfFrames = 0x00280008;
    /// <summary>
    /// Rows, Columns, BitsAllocated and PixelRepresentation are mapped to US in the reader's
    /// Implicit VR table, so GetInt reads them as binary in both VR modes.
    /// </summary>
    public const uint Rows = 0x00280010;
    public const uint Columns = 0x00280011;
    public const uint PixelSpacing = 0x00280030;
    public const uint BitsAllocated = 0x00280100;
    public const uint PixelRepresentation = 0x00280103;
    public const uint RescaleIntercept = 0x00281052;
    public const uint RescaleSlope = 0x00281053;
    public const uint RTImageLabel = 0x30020002;
    public const uint RTImageDescription = 0x30020004;
    public const uint DoseUnits = 0x30040002;
    public const uint DoseType = 0x30040004;
    public const uint DoseComment = 0x30040006;
    public const uint DoseSummationType = 0x3004000A;
    /// <summary>
    /// Multi-valued decimal string with one offset per frame.
    /// </summary>
    public const uint GridFrameOffsetVector = 0x3004000C;
    public const uint DoseGridScaling = 0x3004000E;
    public const uint StructureSetLabel = 0x30060002;
    public const uint StructureSetName = 0x30060004;
    public const uint StructureSetDescription = 0x30060006;
    public const uint StructureSetDate = 0x30060008;
    public const uint StructureSetTime = 0x30060009;
    /// <summary>
    /// Every sequence constant in this class is also in the reader's list of Implicit VR sequence
    /// tags, so its items are parsed even where the VR is not written.
    /// </summary>
    public const uint ReferencedFrameOfReferenceSequence = 0x30060010;
    public const uint RTReferencedStudySequence = 0x30060012;
    public const uint RTReferencedSeriesSequence = 0x30060014;
    public const uint ContourImageSequence = 0x30060016;
    public const uint StructureSetROISequence = 0x30060020;
    public const uint ROINumber = 0x30060022;
    public const uint ROIName = 0x30060026;
    /// <summary>
    /// Three integers stored as text and separated by backslashes.
    /// </summary>
    public const uint ROIDisplayColor = 0x3006002A;
    public const uint ROIContourSequence = 0x30060039;
    public const uint ContourSequence = 0x30060040;
    public const uint ContourGeometricType = 0x30060042;
    /// <summary>
    /// Backslash-separated coordinates, with x, y and z for each point.
    /// </summary>
    public const uint ContourData = 0x30060050;
    public const uint RTROIObservationsSequence = 0x30060080;
    public const uint ReferencedROINumber = 0x30060084;
    public const uint RTROIInterpretedType = 0x300600A4;
    public const uint RTPlanLabel = 0x300A0002;
    public const uint RTPlanName = 0x300A0003;
    public const uint RTPlanDescription = 0x300A0004;
    public const uint RTPlanDate = 0x300A0006;
    public const uint RTPlanTime = 0x300A0007;
    public const uint PlanIntent = 0x300A000A;
    public const uint BeamSequence = 0x300A00B0;
    public const uint BeamType = 0x300A00C4;
    public const uint BeamNumber = 0x300A00C0;
    public const uint BeamName = 0x300A00C2;
    public const uint BeamDescription = 0x300A00C3;
    public const uint RadiationType = 0x300A00C6;
    public const uint ControlPointSequence = 0x300A0111;
    public const uint GantryRotationDirection = 0x300A011F;
    public const uint BrachyTreatmentType = 0x300A0202;
    public const uint ApplicationSetupSequence = 0x300A0230;
    public const uint ApplicationSetupType = 0x300A0232;
    public const uint ApplicationSetupNumber = 0x300A0234;
    public const uint ApplicationSetupName = 0x300A0236;
    public const uint ReferencedRTPlanSequence = 0x300C0002;
    public const uint ReferencedBeamSequence = 0x300C0004;
    public const uint ReferencedBeamNumber = 0x300C0006;
    public const uint ReferencedFractionGroupSequence = 0x300C0020;
    public const uint ReferencedStructureSetSequence = 0x300C0060;
    public const uint ApprovalStatus = 0x300E0002;
    public const uint ReviewDate = 0x300E0004;
    public const uint ReviewTime = 0x300E0005;
    public const uint ReviewerName = 0x300E0008;
    /// <summary>
    /// Same value as DicomReader.PixelDataTag; an undefined length on it means encapsulated
    /// fragments, which the reader skips.
    /// </summary>
    public const uint PixelData = 0x7FE00010;
  }
}
