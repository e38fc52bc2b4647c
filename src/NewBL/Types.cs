/*
 * Declares the node and item kinds, the state enums and the flat data types that NewBL hands to
 * the view models, plus the item key the export groups and the plan-id encoding. Several state
 * enums are filled by casting another enum through int, so their member order carries meaning.
 * NewBL_PlanID alone packs and unpacks the stub flag; NewBL_Base.GetPlanID packs it and GetPlan
 * strips it.
 */
using System;

namespace NewBL
{
  /// <summary>
  /// Kind of node in the patient tree that the selection walks and the export reads.
  /// </summary>
  public enum NodeType
  {
    /// <summary>
    /// NewBL_Node produces Patient, All_Data, Plan, CalcSum, StructureSet, Dose, Image and Series
    /// nodes.
    /// </summary>
    None,
    Patient,
    Study,
    Plan,
    CalcSum,
    StructureSet,
    Series,
    Dose,
    Image,
    Beam,
    Record,
    Folder,
    RootPatient,
    All_Data,
    DoseDistribution,
    ImageSet,
    DoseVolumeHistogram
  }

  public enum ItemType
  {
    None,
    Plan,
    PlanStub,
    Record,
    StructureSet,
    Dose,
    Image,
    Beam,
    Unknown
  }

  /// <summary>
  /// Filled by casting the series DBL's state through int, so the order of these members must
  /// follow that enum.
  /// </summary>
  public enum CanOpenImageSeriesState
  {
    SERIES_TO_OPEN,
    SERIES_MISSING_IMAGES,
    SERIES_NO_IMAGES
  }

  /// <summary>
  /// The first four are reached by an int cast from CanOpenPlanState_BL and keep its numbering;
  /// MORE_PLANS_AVAILABLE is set only when more than one plan can be opened.
  /// </summary>
  public enum CanOpenPatientPlanState
  {
    PLAN_NOT_AVAILABLE,
    PLAN_TO_OPEN,
    PLAN_MISSING_STRUCTURESET,
    PLAN_MISSING_IMAGES,
    MORE_PLANS_AVAILABLE
  }

  /// <summary>
  /// Also filled by an int cast from the plan DBL's state, so its order mirrors that enum under
  /// other names.
  /// </summary>
  public enum NewBL_CanOpenPlanState
  {
    NOT_AVAILABLE,
    TO_OPEN,
    WITHOUT_STRUCTURESET,
    WITHOUT_REFERENCED_IMAGESETS
  }

  public enum NewBL_ReferencedImagesState
  {
    /// <summary>
    /// Set case by case from ReferencedImagesState, not by a cast, so the order here carries no
    /// meaning.
    /// </summary>
    ALL_IMAGES_LOADED,
    MISSING_REFERENCED_IMAGES,
    NOT_ALL_IMAGES_LOADED,
    REFERENCED_IMAGES_NOT_LOADED
  }

  /// <summary>
  /// Approval status of a plan; the values match VM.NewViewModel.ApprovalStatusVM.
  /// </summary>
  public enum NewBL_ApprovalStatus
  {
    UNDEFINED,
    UNKNOWN,
    APPROVED,
    UNAPPROVED,
    REJECTED
  }

  public interface IItemIdentification
  {
  }

  /// <summary>
  /// An exported item: its id and type; equal when both are equal.
  /// </summary>
  public class ItemIdentification : IItemIdentification
  {
    public ItemIdentification(long _id, ItemType _item_type)
    {
      ID = _id;
      ItemType = _item_type;
    }

    public long ID { get; }

    public ItemType ItemType { get; }

    /// <summary>
    /// Both ID and ItemType must match, so the same id with another type is another item;
    /// GetHashCode combines the same two fields, so equal items hash alike in the export's HashSet.
    /// </summary>
    public override bool Equals(object _obj)
    {
      return _obj is ItemIdentification other && other.ID == ID && other.ItemType == ItemType;
    }

    public override int GetHashCode()
    {
      return HashCode.Combine(ID, ItemType);
    }
  }

  /// <summary>
  /// Plan ids carry the stub flag in a high bit beside the database id.
  /// </summary>
  public class NewBL_PlanID
  {
    /// <summary>
    /// Bit 62 leaves bit 63, the sign bit, clear, so flagged ids stay positive. Database ids must
    /// stay below 2^62, or an id would seem to carry the flag itself.
    /// </summary>
    public const long StubFlag = 1L << 62;

    public long GetPlanID(long _db_id, bool _is_stub)
    {
      // Example: id 7 as a stub becomes 4611686018427387911; not a stub, it stays 7.
      return _is_stub ? _db_id | StubFlag : _db_id;
    }

    public bool IsStub(long _id)
    {
      return (_id & StubFlag) != 0;
    }

    public long GetDbID(long _id)
    {
      // Clears only the flag bit, so GetDbID(GetPlanID(x, either)) gives x for every x below 2^62.
      return _id & ~StubFlag;
    }
  }

  public class Patient
  {
    public long ObjectID { get; set; }

    public string Name { get; set; }

    public string PersonID { get; set; }
  }

  public class Plan
  {
    public long ID { get; set; }

    public string Name { get; set; }

    public string Label { get; set; }

    public string Description { get; set; }

    public DateTime? PlanDateTime { get; set; }

    public string Intent { get; set; }

    /// <summary>
    /// Int value of DM.PlanType; NewBL_Plan.GetPlanType maps it with the two fields below into the
    /// view's plan type.
    /// </summary>
    public int PlanType { get; set; }

    public int ExternalSubtype { get; set; }

    public int BrachyTreatmentType { get; set; }

    public NewBL_ApprovalStatus? ApprovalStatus { get; set; }

    public string ReviewerName { get; set; }

    public DateTime? ReviewDateTime { get; set; }
  }

  public class Series
  {
    public long ID { get; set; }

    public string Name { get; set; }

    public string Modalilty { get; set; }

    public string Description { get; set; }

    public long? SeriesNumber { get; set; }

    public int NumberOfObjects { get; set; }

    public DateTime? NewestDateTime { get; set; }
  }

  public class StructureSet
  {
    public long ID { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public DateTime? StructureSetCreationDateTime { get; set; }
  }

  public class Dose
  {
    public long ID { get; set; }

    public string DoseType { get; set; }

    public string DoseComment { get; set; }

    public int DoseSummationType { get; set; }

    public DateTime? CreationDateTime { get; set; }
  }

  public class RTImage
  {
    public long ID { get; set; }

    public string RTImageDescription { get; set; }

    public string RTImageLabel { get; set; }

    public string RTImageType { get; set; }

    public DateTime? CreationDateTime { get; set; }
  }

  public class Beam
  {
    public string Name { get; set; }

    /// <summary>
    /// GetBeamsForPlanAsync marks HasDose and HasRTImage by matching referenced beam numbers
    /// against this one.
    /// </summary>
    public int? Number { get; set; }

    public string Description { get; set; }

    public bool HasDose { get; set; }

    public bool HasRTImage { get; set; }

    public int BeamTechniqueType { get; set; }
  }

  /// <summary>
  /// A brachytherapy application setup of a plan.
  /// </summary>
  public class ApplicationSetup
  {
    public string ApplicationSetupName { get; set; }

    public int? ApplicationSetupNumber { get; set; }

    public string ApplicationSetupType { get; set; }
  }
}
