/*
 * Supplies patient rows to a data-virtualizing list by turning business-layer patient records into
 * PatientVM objects, one page at a time. Both the count and the page fetch go through delegates
 * the caller assigns, GetCount and GetFetchRange, which must be set before FetchCount or
 * FetchRange is called. The stored business-layer services and selection manager are passed to
 * every PatientVM created.
 */
using DataVirtualization;
using System.Collections.Generic;
using System.Linq;

namespace VM.NewViewModel
{
    public class PatientItemsProvider : IItemsProvider<PatientVM>
    {
        #region C'tor
        public PatientItemsProvider(BL.IPatientDBL _patientDBL, NewBL.INewBL_Patient _bl_patient, NewBL.INewBL_Plan _bl_plan, NewBL.INewBL_Series _bl_series, ISelectionManager _selection_manager)
        {
            this.PatientDBL = _patientDBL;
            this.PatientBL = _bl_patient;
            this.PlanBL = _bl_plan;
            this.SeriesBL = _bl_series;
            this.SelectionManager = _selection_manager;
        }
        
        #endregion // C'tor

        #region Properties

        BL.IPatientDBL PatientDBL { get; }
        NewBL.INewBL_Patient PatientBL { get; }
        NewBL.INewBL_Plan PlanBL { get; }
        NewBL.INewBL_Series SeriesBL { get; }
        ISelectionManager SelectionManager { get; }

        #endregion // Properties

        #region FetchRange

        public delegate IEnumerable<NewBL.Patient> FetchRangeDelegate(int _start_index, int _page_count);
        /// <summary>
        /// This delegate is called with the start index and page size. If it returns null,
        /// FetchRange returns an empty page instead of failing.
        /// </summary>
        public FetchRangeDelegate GetFetchRange { get; set; }

        #endregion // FetchRange

        #region GetCount

        public delegate int? GetCountDelegate();
        public GetCountDelegate GetCount { get; set; }

        #endregion // GetCount

		#region Methods

		public int FetchCount()
		{
            var count = this.GetCount();
            // A null count is reported as 0, so the list appears empty.
            return count == null ? 0 : (int)count;
		}

		public IEnumerable<PatientVM> FetchRange(int startIndex, int pageCount)
        {
            IEnumerable<PatientVM> result = null;
            IEnumerable<NewBL.Patient> patients = GetFetchRange(startIndex, pageCount);
            if (patients != null)
            {
                // The query is deferred, so PatientVM objects are built only when the result is
                // enumerated. Enumerating it again builds new objects.
                result = from patient in patients select new PatientVM(patient.ObjectID, PatientDBL, PatientBL, PlanBL, SeriesBL, SelectionManager) { Name = patient.Name, ID = patient.PersonID }; 
            }
            else
            {
                result = new List<PatientVM>();
            }
            return result;
        }

		#endregion // Methods
	}
}
