/*
 * Checks that DataModel reads DICOM files written by TestPatient into linked patients, plans,
 * series, structure sets and doses, and raises its added and removed events. Each test writes into
 * its own TempFolder, disposed by the using declaration, and awaits AddToDomainDM before
 * asserting. Two tests read a patient's parts in two steps to show that an object referenced
 * before its file is read exists as a stub, is completed in place, and falls back to a stub when
 * only its own folder is unwatched. The last test mixes a text file with two pixel encodings.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DM;
using Xunit;

namespace VM.Tests
{
  public class DataModelTests
  {
    [Fact]
    public async Task PopulatingAFolderReadsAndLinksEveryObject()
    {
      using var folder = new TempFolder();
      var patient_files = new TestPatient(folder.Path);
      patient_files.WriteAll();
      // The handlers are hooked before loading so that every object added during the read is seen.
      var data_model = new DataModel(null);
      var added = new List<object>();
      data_model.PlanAdded += (s, e) => added.Add(e.ObjectAdded);
      data_model.SeriesAdded += (s, e) => added.Add(e.ObjectAdded);
      data_model.StructureSetAdded += (s, e) => added.Add(e.ObjectAdded);

      await data_model.AddToDomainDM(new[] { folder.Path });

      var patient = Assert.Single(data_model.Patients);
      Assert.Equal("Doe^John", patient.Name);
      var plan = Assert.Single(data_model.Plans);
      var series = Assert.Single(data_model.SeriesList);
      var structure_set = Assert.Single(data_model.StructureSets);
      // The set comparison ignores the order of the events, and the count of three rules out any
      // event raised twice.
      Assert.True(new HashSet<object> { series, structure_set, plan }.SetEquals(added) && added.Count == 3);
      Assert.Same(patient, plan.Patient);
      Assert.Equal(CompletenessStateType.COMPLETE, plan.CompletenessStateInterface.CompletenessState);
      Assert.Equal(("Prostate", "Plan1", "CURATIVE"), (plan.Name, plan.Label, plan.PlanIntent));
      Assert.Equal((PlanType.EXTERNAL, ExternalSubtype.PHOTON), (plan.PlanType, plan.ExternalSubtype));
      // Beam techniques are stored as the ints of BeamTechniqueType_VM, and the beams come in the
      // order STATIC then VMAT.
      Assert.Equal(new[] { (int)BeamTechniqueType_VM.STATIC, (int)BeamTechniqueType_VM.VMAT }, plan.Beams.Select(beam => beam.BeamTechniqueType));
      Assert.Equal(NewBL.NewBL_ApprovalStatus.APPROVED, plan.ApprovalModule.ApprovalStatus);
      Assert.Same(structure_set, plan.StructureSet);
      var dose = (Dose)Assert.Single(plan.Doses);
      Assert.Equal((DoseUnits.GY, SummationType.PLAN), (dose.DoseUnits, dose.DoseSummationType));
      Assert.Equal(13.0, dose.Frames[1][3], 3);
      Assert.Single(plan.RTImages);
      Assert.Equal(3, series.ObjectsCount);
      // Every contour image the structure set references must be a complete image, not a stub.
      Assert.All(structure_set.ReferencedContourImages, pair => Assert.Equal(CompletenessStateType.COMPLETE, pair.Item2.CompletenessStateInterface.CompletenessState));
      var ptv = (ROI)structure_set.ROIs.First();
      Assert.Equal(("PTV", "PTV", 3), (ptv.Name, ptv.InterpretedType, ptv.Contours.Count));
      Assert.Equal(System.Drawing.Color.FromArgb(255, 0, 0), ptv.DisplayColor);
      // The plan's single source is the path of its own file, which the export copies.
      Assert.Equal(Path.Combine(folder.Path, "RP.dcm"), Assert.Single(plan.DataSourceInfoInterface.Sources).Source);
    }

    [Fact]
    public async Task UnwatchingTheFolderRemovesTheObjectsWithTheirEvents()
    {
      using var folder = new TempFolder();
      new TestPatient(folder.Path).WriteAll();
      var data_model = new DataModel(null);
      await data_model.AddToDomainDM(new[] { folder.Path });
      var plan = data_model.Plans.Single();
      var series = data_model.SeriesList.Single();
      var structure_set = data_model.StructureSets.Single();
      var removed = new List<object>();
      // Hooked after loading, so only removals are counted.
      data_model.PlanRemoved += (s, e) => removed.Add(e.ObjectRemoved);
      data_model.StructureSetRemoved += (s, e) => removed.Add(e.ObjectRemoved);
      plan.DoseRemoved += (s, e) => removed.Add(e.ObjectRemoved);
      series.ObjectRemoved += (s, e) => removed.Add(e.ObjectRemoved);

      await data_model.DoNotWatchFolders(new[] { folder.Path });

      Assert.Contains(plan, removed);
      Assert.Contains(structure_set, removed);
      // One plan, one structure set, one dose and the three images of the series; the series
      // itself has no handler here and is not counted.
      Assert.Equal(1 + 1 + 1 + 3, removed.Count);
      Assert.Empty(data_model.Patients);
      Assert.Empty(data_model.Plans);
      Assert.Empty(data_model.SeriesList);
      Assert.Empty(data_model.Files);
    }

    [Fact]
    public async Task ADoseReadBeforeItsPlanMakesAStubThatCompletesAndFallsBack()
    {
      using var folder = new TempFolder();
      new TestPatient(folder.Sub("dose")).WriteDose();
      new TestPatient(folder.Sub("plan")).WritePlan();
      var data_model = new DataModel(null);
      int plans_added = 0;
      data_model.PlanAdded += (s, e) => plans_added++;

      // The dose folder alone yields a stub plan: the object exists but has none of the plan's
      // attributes, so Name is null.
      await data_model.AddToDomainDM(new[] { folder.Sub("dose") });
      var plan = data_model.Plans.Single();
      Assert.Equal(CompletenessStateType.STUB, plan.CompletenessStateInterface.CompletenessState);
      Assert.Null(plan.Name);

      await data_model.AddToDomainDM(new[] { folder.Sub("plan") });
      // Reading the plan completes the same object instead of adding a second, so PlanAdded has
      // fired once.
      Assert.Same(plan, data_model.Plans.Single());
      Assert.Equal(CompletenessStateType.COMPLETE, plan.CompletenessStateInterface.CompletenessState);
      Assert.Equal("Prostate", plan.Name);
      Assert.Equal(1, plans_added);

      // With the plan's file gone but the dose still read, the plan drops back to a stub;
      // unwatching the dose folder as well removes it.
      await data_model.DoNotWatchFolders(new[] { folder.Sub("plan") });
      Assert.Equal(CompletenessStateType.STUB, data_model.Plans.Single().CompletenessStateInterface.CompletenessState);
      await data_model.DoNotWatchFolders(new[] { folder.Sub("dose") });
      Assert.Empty(data_model.Plans);
    }

    [Fact]
    public async Task AStructureSetReadBeforeItsImagesGetsStubImagesThatComplete()
    {
      using var folder = new TempFolder();
      new TestPatient(folder.Sub("ss")).WriteStructureSet();
      new TestPatient(folder.Sub("ct")).WriteCT();
      var data_model = new DataModel(null);
      await data_model.AddToDomainDM(new[] { folder.Sub("ss") });
      var structure_set = data_model.StructureSets.Single();
      // The first referenced image is kept to check later that this stub object itself, not a
      // replacement, gets completed.
      var stub = structure_set.ReferencedContourImages.First().Item2;
      Assert.All(structure_set.ReferencedContourImages, pair => Assert.Equal(CompletenessStateType.STUB, pair.Item2.CompletenessStateInterface.CompletenessState));

      await data_model.AddToDomainDM(new[] { folder.Sub("ct") });

      Assert.Equal(CompletenessStateType.COMPLETE, stub.CompletenessStateInterface.CompletenessState);
      // The completed stub has become one of the series' images.
      Assert.Contains(stub, data_model.SeriesList.Single().Images);
    }

    [Fact]
    public async Task OtherFilesAreSkippedAndOtherEncodingsKeepTheirMetadata()
    {
      using var folder = new TempFolder();
      // A text file in the same tree must be skipped without failing the read.
      File.WriteAllText(folder.Sub("notes.txt"), "not a DICOM file");
      var implicit_patient = new TestPatient(folder.Sub("implicit"), "P2");
      implicit_patient.WriteCT(DicomReader.ImplicitVRLittleEndian);
      var compressed_patient = new TestPatient(folder.Sub("jpeg"), "P3");
      compressed_patient.WriteCT("1.2.840.10008.1.2.4.50");
      var data_model = new DataModel(null);

      await data_model.AddToDomainDM(new[] { folder.Path });

      // Only P2 and P3 appear, so the text file gave no patient.
      Assert.Equal(new[] { "P2", "P3" }, data_model.Patients.Select(p => p.ID).OrderBy(id => id));
      var implicit_image = data_model.SeriesList.Single(s => s.Patient.ID == "P2").Images.First(image => image.Position[2] == 2);
      Assert.True(implicit_image.PixelDataSupported);
      Assert.Equal(4, implicit_image.Rows);
      Assert.Equal(10 * 5 + 1 - 1000, implicit_image.GetValue(1, 1));
      var compressed = data_model.SeriesList.Single(s => s.Patient.ID == "P3");
      Assert.Equal(("CT", "Planning CT", 3), (compressed.Modality, compressed.Description, compressed.ObjectsCount));
      // The second encoding keeps its metadata and image count while each image reports its pixel
      // data as not supported.
      Assert.All(compressed.Images, image => Assert.False(image.PixelDataSupported));
      Assert.Equal(6, data_model.Files.Count);
    }
  }
}
