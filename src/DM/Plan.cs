/*
 * Keeps one plan's descriptive fields and its links to doses, RT images and DVHs. The descriptive
 * fields go through the inherited Set helper. The three link lists are guarded by locks on
 * themselves: each Add or Remove changes the list under its lock and then raises the matching
 * Added or Removed event after the lock is released. Readers get copies taken under the lock
 * rather than the live list. HasReferencesToObjects combines the structure-set UID with the dose
 * and RT image lists.
 */
using NewBL;
using System;
using System.Collections.Generic;
using System.Linq;
using static Usuals.EventTools;

namespace DM
{
  /// <summary>
  /// An RT Plan. A plan that a dose or an RT image references before its file is read is a STUB
  /// until the file arrives.
  /// </summary>
  public class Plan : DataObject, IPlan
  {
    public event EventHandler<AddedEventArgs<IDVH>> DVHAdded;
    public event EventHandler<RemovedEventArgs<IDVH>> DVHRemoved;
    public event EventHandler<AddedEventArgs<IDose>> DoseAdded;
    public event EventHandler<RemovedEventArgs<IDose>> DoseRemoved;
    public event EventHandler<AddedEventArgs<IRTImage>> RTImageAdded;
    public event EventHandler<RemovedEventArgs<IRTImage>> RTImageRemoved;

    public IPatient Patient
    {
      get { return mPatient; }
      set { Set(ref mPatient, value); }
    }

    public IStructureSet StructureSet
    {
      get { return mStructureSet; }
      set { Set(ref mStructureSet, value); }
    }

    /// <summary>
    /// UID of the structure set that the plan references.
    /// </summary>
    public string ReferencedStructureSetUID { get; set; }

    public IEnumerable<IDose> Doses
    {
      // The copy is taken under the lock, so a caller can enumerate it while another thread adds
      // or removes doses; later changes do not show in the copy.
      get { lock (mDoses) { return mDoses.ToList(); } }
    }

    public int NumberOfDoses
    {
      get { lock (mDoses) { return mDoses.Count; } }
    }

    public IReadOnlyCollection<IRTImage> RTImages
    {
      get { lock (mRTImages) { return mRTImages.ToList(); } }
    }

    public IReadOnlyCollection<IDVH> DVHs
    {
      get { lock (mDVHs) { return mDVHs.ToList(); } }
    }

    public string Name
    {
      get { return mName; }
      set { Set(ref mName, value); }
    }

    public string Label
    {
      get { return mLabel; }
      set { Set(ref mLabel, value); }
    }

    public string Description
    {
      get { return mDescription; }
      set { Set(ref mDescription, value); }
    }

    public string PlanIntent
    {
      get { return mPlanIntent; }
      set { Set(ref mPlanIntent, value); }
    }

    public DateTime? PlanDateTime
    {
      get { return mPlanDateTime; }
      set { Set(ref mPlanDateTime, value); }
    }

    public PlanType PlanType
    {
      get { return mPlanType; }
      set { Set(ref mPlanType, value); }
    }

    public ExternalSubtype ExternalSubtype
    {
      get { return mExternalSubtype; }
      set { Set(ref mExternalSubtype, value); }
    }

    public BrachyTreatmentType BrachyTreatmentType
    {
      get { return mBrachyTreatmentType; }
      set { Set(ref mBrachyTreatmentType, value); }
    }

    public IApprovalModule ApprovalModule
    {
      get { return mApprovalModule; }
      set { Set(ref mApprovalModule, value); }
    }

    public IEnumerable<ApplicationSetup> ApplicationSetups
    {
      get { return mApplicationSetups; }
      set { Set(ref mApplicationSetups, value); }
    }

    public IEnumerable<Beam> Beams
    {
      get { return mBeams; }
      set { Set(ref mBeams, value); }
    }

    public bool HasReferencesToObjects
    {
      // Only the structure-set UID, doses and RT images count here; DVHs, beams and application
      // setups do not. RTImages.Count builds a full copy of the list just to read its size.
      get { return ReferencedStructureSetUID != null || NumberOfDoses > 0 || RTImages.Count > 0; }
    }

    public DateTime? CreationDateTime { get; set; }

    /// <summary>
    /// The event is raised after the lock is released, so handlers run without holding it and other
    /// threads are not blocked while they run. The same dose can be added twice; the list keeps
    /// both.
    /// </summary>
    public void AddDose(IDose _dose)
    {
      lock (mDoses) { mDoses.Add(_dose); }
      DoseAdded?.Invoke(this, new AddedEventArgs<IDose>(_dose));
    }

    /// <summary>
    /// List.Remove drops only the first matching entry, and DoseRemoved is raised whether or not
    /// the dose was in the list.
    /// </summary>
    public void RemoveDose(IDose _dose)
    {
      lock (mDoses) { mDoses.Remove(_dose); }
      DoseRemoved?.Invoke(this, new RemovedEventArgs<IDose>(_dose));
    }

    public void AddRTImage(IRTImage _rt_image)
    {
      lock (mRTImages) { mRTImages.Add(_rt_image); }
      RTImageAdded?.Invoke(this, new AddedEventArgs<IRTImage>(_rt_image));
    }

    public void RemoveRTImage(IRTImage _rt_image)
    {
      lock (mRTImages) { mRTImages.Remove(_rt_image); }
      RTImageRemoved?.Invoke(this, new RemovedEventArgs<IRTImage>(_rt_image));
    }

    public void AddDVH(IDVH _dvh)
    {
      lock (mDVHs) { mDVHs.Add(_dvh); }
      DVHAdded?.Invoke(this, new AddedEventArgs<IDVH>(_dvh));
    }

    public void RemoveDVH(IDVH _dvh)
    {
      lock (mDVHs) { mDVHs.Remove(_dvh); }
      DVHRemoved?.Invoke(this, new RemovedEventArgs<IDVH>(_dvh));
    }

    private IPatient mPatient;
    private IStructureSet mStructureSet;
    private string mName;
    private string mLabel;
    private string mDescription;
    private string mPlanIntent;
    private DateTime? mPlanDateTime;
    private PlanType mPlanType;
    private ExternalSubtype mExternalSubtype;
    private BrachyTreatmentType mBrachyTreatmentType;
    private IApprovalModule mApprovalModule;
    /// <summary>
    /// Beams and application setups start as empty lists, so readers get an empty sequence rather
    /// than null until a setter replaces them.
    /// </summary>
    private IEnumerable<ApplicationSetup> mApplicationSetups = new List<ApplicationSetup>();
    private IEnumerable<Beam> mBeams = new List<Beam>();
    /// <summary>
    /// Each list is also its own lock object, and readonly keeps that lock target fixed for the
    /// life of the plan.
    /// </summary>
    private readonly List<IDose> mDoses = new List<IDose>();
    private readonly List<IRTImage> mRTImages = new List<IRTImage>();
    private readonly List<IDVH> mDVHs = new List<IDVH>();
  }
}
