/*
 * Read-only views of the data model for other layers: every interface here exposes only getters
 * and events. Those that change over time add INotifyPropertyChanged or Added and Removed events
 * that use the Usuals.EventTools argument types. DataObject and its subclasses supply the
 * implementations shown, such as ObjectCompleteness for ICompletenessState and
 * DataSourceInfoContainer for IDataSourceInfoContainer, reached through CompletenessStateInterface
 * and DataSourceInfoInterface.
 */
using NewBL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using static Usuals.EventTools;

namespace DM
{
  /// <summary>
  /// ObjectCompleteness raises PropertyChanged only when the state actually changes.
  /// </summary>
  public interface ICompletenessState : INotifyPropertyChanged
  {
    CompletenessStateType CompletenessState { get; }
  }

  /// <summary>
  /// One file an object was read from.
  /// </summary>
  public interface IDataSourceInfo : INotifyPropertyChanged
  {
    string Source { get; }

    /// <summary>
    /// DataSourceInfo checks the file system on each read, so the value can change without any
    /// event.
    /// </summary>
    bool SourceAvailable { get; }
  }

  /// <summary>
  /// DataSourceInfoContainer ignores a path that is already present, and on each removal it raises
  /// one of the two removal events, LastSourceRemoved when the list becomes empty.
  /// </summary>
  public interface IDataSourceInfoContainer : INotifyPropertyChanged
  {
    event EventHandler<AddedEventArgs<IDataSourceInfo>> SourceAdded;

    event EventHandler<RemovedEventArgs<IDataSourceInfo>> NotLastSourceRemoved;

    event EventHandler<RemovedEventArgs<IDataSourceInfo>> LastSourceRemoved;

    /// <summary>
    /// The implementation returns a copy taken under a lock, so callers may enumerate it while
    /// sources change.
    /// </summary>
    IEnumerable<IDataSourceInfo> Sources { get; }
  }

  public interface IDataCommon
  {
    DateTime? CreationDateTime { get; }

    ICompletenessState CompletenessStateInterface { get; }
  }

  public interface IObjectCommon
  {
    IPatient Patient { get; }
  }

  public interface IPatient
  {
    string Name { get; }

    string ID { get; }
  }

  /// <summary>
  /// The empty interfaces here carry no members, so implementers only need to declare them.
  /// </summary>
  public interface IFrameOfReference
  {
  }

  public interface IImage : IDataCommon
  {
  }

  /// <summary>
  /// RTImage meets this through its CreationDateTime and the CompletenessStateInterface it inherits
  /// from DataObject.
  /// </summary>
  public interface IRTImage : IDataCommon
  {
  }

  public interface IContour
  {
  }

  /// <summary>
  /// Approval of an RT Plan.
  /// </summary>
  public interface IApprovalModule
  {
    NewBL_ApprovalStatus ApprovalStatus { get; }

    string ReviewerName { get; }

    DateTime? ReviewDateTime { get; }
  }

  public interface IPlan : IObjectCommon, INotifyPropertyChanged
  {
    event EventHandler<AddedEventArgs<IDVH>> DVHAdded;

    event EventHandler<RemovedEventArgs<IDVH>> DVHRemoved;

    event EventHandler<AddedEventArgs<IDose>> DoseAdded;

    event EventHandler<RemovedEventArgs<IDose>> DoseRemoved;

    event EventHandler<AddedEventArgs<IRTImage>> RTImageAdded;

    event EventHandler<RemovedEventArgs<IRTImage>> RTImageRemoved;

    IStructureSet StructureSet { get; }

    IEnumerable<IDose> Doses { get; }

    int NumberOfDoses { get; }

    IReadOnlyCollection<IRTImage> RTImages { get; }

    /// <summary>
    /// Declared again here because IPlan does not inherit IDataCommon.
    /// </summary>
    ICompletenessState CompletenessStateInterface { get; }

    IDataSourceInfoContainer DataSourceInfoInterface { get; }

    string Name { get; }

    string Label { get; }

    string Description { get; }

    string PlanIntent { get; }

    DateTime? PlanDateTime { get; }

    PlanType PlanType { get; }

    ExternalSubtype ExternalSubtype { get; }

    BrachyTreatmentType BrachyTreatmentType { get; }

    IApprovalModule ApprovalModule { get; }

    IEnumerable<ApplicationSetup> ApplicationSetups { get; }

    IEnumerable<Beam> Beams { get; }

    bool HasReferencesToObjects { get; }
  }

  public interface IDose : INotifyPropertyChanged
  {
    /// <summary>
    /// Dose implements this interface through DataObject's DataSourceInfoInterface and
    /// PropertyChanged together with its own properties.
    /// </summary>
    IDataSourceInfoContainer DataSourceInfoInterface { get; }

    string DoseType { get; }

    string DoseComment { get; }

    SummationType DoseSummationType { get; }

    DateTime? CreationDateTime { get; }
  }

  public interface IStructureSet : IObjectCommon, IDataCommon, INotifyPropertyChanged
  {
    event EventHandler<AddedEventArgs<IReadOnlyCollection<Tuple<string, IImage>>>> NewReferencedImagesApplied;

    IReadOnlyCollection<IROI> ROIs { get; }

    IReadOnlyCollection<Tuple<string, IImage>> ReferencedContourImages { get; }

    IDataSourceInfoContainer DataSourceInfoInterface { get; }

    string Name { get; }

    string Description { get; }

    DateTime? StructureSetDateTime { get; }
  }

  public interface IROI
  {
    string Name { get; }

    int Number { get; }

    Color? DisplayColor { get; }

    bool ContoursInitialized { get; }
  }

  public interface ISeries : IObjectCommon, IDataCommon, INotifyPropertyChanged
  {
    event EventHandler<AddedEventArgs<IDataCommon>> ObjectAdded;

    event EventHandler<RemovedEventArgs<IDataCommon>> ObjectRemoved;

    IFrameOfReference FOR { get; }

    string Name { get; }

    string Modality { get; }

    string Description { get; }

    int? SeriesNumber { get; }

    int ObjectsCount { get; }

    IEnumerable<object> Objects { get; }
  }

  public interface IDVH : INotifyPropertyChanged
  {
    IROI Roi { get; }

    DVH_CALCULATION_STATE CalculationState { get; }

    /// <summary>
    /// Typed as object, so callers must cast it to whatever concrete histogram the implementation
    /// provides.
    /// </summary>
    object CumulativeHistogram { get; }
  }

  /// <summary>
  /// The loaded patients and their objects; raises events as objects appear and disappear.
  /// </summary>
  public interface IDataModel
  {
    event EventHandler<AddedEventArgs<IPlan>> PlanAdded;

    event EventHandler<RemovedEventArgs<IPlan>> PlanRemoved;

    event EventHandler<AddedEventArgs<ISeries>> SeriesAdded;

    event EventHandler<AddedEventArgs<IStructureSet>> StructureSetAdded;

    event EventHandler<RemovedEventArgs<IStructureSet>> StructureSetRemoved;
  }

  public interface IFolder : INotifyPropertyChanged
  {
    DateTime? LockedSince { get; }

    LockedState LockedState { get; }

    string Name { get; }

    string Path { get; }
  }

  public interface IFolders
  {
    int Count { get; }

    IEnumerable<IFolder> Folders { get; }
  }

  public interface ISetupDM : INotifyPropertyChanged
  {
    event EventHandler FoldersToWatchUpdated;

    IFolders FoldersToWatch { get; }

    int LicenseExpiresIn { get; }

    bool IsLicensePermanent { get; }

    bool IsLicenseTrial { get; }

    string ComputerID { get; }

    string ActivationKey { get; }

    LicenseManagerResponse LastRespond { get; }
  }

  public interface IIsolineDM : INotifyPropertyChanged
  {
    Color Color { get; }

    double? Value { get; }

    DoseUnits Units { get; }
  }

  public interface IIsolineSetupDM
  {
    IEnumerable<IIsolineDM> IsolinesList { get; }

    int Count { get; }

    IIsolineDM LiveIsoline { get; }
  }
}
