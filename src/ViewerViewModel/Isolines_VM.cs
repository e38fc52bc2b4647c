using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Drawing = System.Drawing;

namespace VM.ViewerViewModel
{
	/// <summary>
	/// Variables and methods associated with both the isoline frame in the associated Isoline_UC
	/// and the image which the isolines are drawn on.
	/// </summary>
	public class Isolines_VM : IIsolines_VM, INotifyPropertyChanged
	{
		#region Private Data
		private ObservableCollection<IIsoline_VM> mIsolines;
		private ReadOnlyObservableCollection<IIsoline_VM> mROIsolines;
		private IIsoline_VM mLiveIsoline;
		private DM.DoseUnits mUnits;
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		#region Constructors
		public Isolines_VM(DM.IIsolineSetupDM _data_object, BL.IIsolineBL _isoline_bl, IImageViewProperties_VM _image_view_properties, IUnitsConverter_VM _units_converter)
		{
			DataObject = _data_object;
			ImageViewProperties = _image_view_properties;
			((INotifyCollectionChanged)DataObject.IsolinesList).CollectionChanged += Coll_CollectionChanged;

			IsolineBL = _isoline_bl;

			// InitializeIsolines reads ImageViewProperties, so that property must be assigned
			// before this call.
			InitializeIsolines(DataObject);
			// UnitsConverter is assigned after the isolines are built, so it is still null while
			// InitializeIsolines runs.
			UnitsConverter = _units_converter;
		}
		#endregion

		#region Public Properties
		public DM.DoseUnits Units
		{
			get { return mUnits; }
			private set
			{
				if (mUnits != value)
				{
					mUnits = value;
					NotifyPropertyChanged();
				}
			}
		}

		public IIsoline_VM LiveIsoline
		{
			get { return mLiveIsoline; }
			set
			{
				if (ReferenceEquals(mLiveIsoline, value))
					return;

				mLiveIsoline = value;
				NotifyPropertyChanged();
			}
		}

		public ReadOnlyObservableCollection<IIsoline_VM> IsolineList
		{
			get
			{
				// Created lazily on first read and reused afterwards, so bindings keep seeing the
				// same read-only wrapper over mIsolines.
				if ((mROIsolines == null) && (mIsolines != null))
				{
					mROIsolines = new ReadOnlyObservableCollection<IIsoline_VM>(mIsolines);
				}

				return mROIsolines;
			}
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Clean up all the stuff associated with us and our registrations.
		/// </summary>
		public void Release()
		{
			RemoveAllIsolines();
			LiveIsoline?.Unregister();
			((INotifyCollectionChanged)DataObject.IsolinesList).CollectionChanged -= Coll_CollectionChanged;
		}
		#endregion

		#region Private Properties
		/// <summary>
		/// The Model this VM wraps.
		/// </summary>
		private DM.IIsolineSetupDM DataObject { get; }

		private BL.IIsolineBL IsolineBL { get; }

		private IImageViewProperties_VM ImageViewProperties { get; set; }

		private IUnitsConverter_VM UnitsConverter { get; set; }
		#endregion

		#region Private Methods
		/// <summary>
		/// Create a new contour level/isodose level/isoline to the list of isolines.
		/// </summary>
		private bool Add(DM.IIsolineDM _isoline_dm)
		{
			// Matching is by reference to the data object, so the same DM instance never gets a
			// second view-model; Add then returns false.
			IIsoline_VM existing_isoline_vm = mIsolines.Where(isoline => ReferenceEquals(isoline.DataObject, _isoline_dm)).FirstOrDefault();

			if (existing_isoline_vm != null)
			{
				return false;
			}

			IIsoline_VM isoline_vm = new Isoline_VM(_isoline_dm, IsolineBL, ImageViewProperties);
			mIsolines.Add(isoline_vm);
			// Every add or remove recomputes the shared units, because a single differing isoline
			// changes the result.
			UpdateDoseUnits();
			return true;
		}

		/// <summary>
		/// Removes the contour level/isodose level/isoline for the given Isoline.
		/// </summary>
		private bool Remove(DM.IIsolineDM _isoline_dm)
		{
			var existing_isolines = mIsolines.Where(isoline => ReferenceEquals(isoline.DataObject, _isoline_dm));

			return Remove(existing_isolines.FirstOrDefault());
		}

		/// <summary>
		/// Removes the contour level/isodose level/isoline for the given Isoline.
		/// </summary>
		private bool Remove(IIsoline_VM _isoline_vm)
		{
			if (_isoline_vm == null)
				return false;

			// Detach from the data object and view properties before dropping it, so the removed
			// view-model stops reacting to their changes.
			_isoline_vm.Unregister();
			bool removed = mIsolines.Remove(_isoline_vm);

			UpdateDoseUnits();

			return removed;
		}

		/// <summary>
		/// Something has changed which resulted in the the InforAreaIsoList being changed.  
		/// Handle the VM update accordingly.
		/// </summary>
		private void Coll_CollectionChanged(object _sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs _e)
		{
			// Move is ignored; a replaced DM entry swaps its view-model.
			switch (_e.Action)
			{
				case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
				{
					foreach (object new_item in _e.NewItems)
					{
						DM.IIsolineDM isoline_dm = new_item as DM.IIsolineDM;
						if (isoline_dm != null)
						{
							Add(isoline_dm);
						}
					}
				}
				break;

				case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
				{
					foreach (object old_item in _e.OldItems)
					{
						DM.IIsolineDM isoline_dm = old_item as DM.IIsolineDM;
						if (isoline_dm != null)
						{
							Remove(isoline_dm);
						}
					}
				}
				break;

				case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
				{
					foreach (object old_item in _e.OldItems)
						Remove(old_item as DM.IIsolineDM);
					foreach (DM.IIsolineDM isoline_dm in _e.NewItems.OfType<DM.IIsolineDM>())
						Add(isoline_dm);
				}
				break;

				case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
				// Reset only clears the view-models; entries still in IsolinesList are not
				// re-added here.
				RemoveAllIsolines();
				break;

				default:
				break;
			}
		}

		/// <summary>
		/// Takes the current isolines list and adds any which are missing
		/// from the new list.
		/// </summary>
		private void InitializeIsolines(DM.IIsolineSetupDM _isoline_setup_dm)
		{
			// Builds the list only once; later calls only try to create the live isoline and
			// refresh the units.
			if (mIsolines == null)
			{
				mIsolines = new ObservableCollection<IIsoline_VM>();

				if (_isoline_setup_dm.Count > 0)
				{
					foreach (DM.IIsolineDM isoline_dm in _isoline_setup_dm.IsolinesList)
					{
						Add(isoline_dm);
					}
				}
			}

			// The live isoline needs a plan, so it stays null until one is present. It is not part
			// of IsolineList and uses a fixed white colour.
			if ((LiveIsoline == null) && (ImageViewProperties.Plan != null))
			{
				LiveIsoline = new Isoline_VM(DataObject.LiveIsoline, IsolineBL, ImageViewProperties, Drawing.Color.White);
			}

			UpdateDoseUnits();
		}


		private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Removes all isolines.
		/// </summary>
		private void RemoveAllIsolines()
		{
			// Iterates over a copy because Remove changes mIsolines during the loop.
			foreach(Isoline_VM isoline in mIsolines.ToList())
			{
				Remove(isoline);
			}
		}

		/// <summary>
		/// All isolines share one unit, or the result falls back to RELATIVE. An empty list also
		/// gives RELATIVE.
		/// </summary>
		private void UpdateDoseUnits()
		{
			DM.DoseUnits dose_units = DM.DoseUnits.RELATIVE;
			if (IsolineList.Any())
			{
				dose_units = IsolineList.FirstOrDefault().Units;
				if (IsolineList.Where(isoline => isoline.Units != dose_units).Any())
				{
					dose_units = DM.DoseUnits.RELATIVE;
				}
			}

			Units = dose_units;
		}
		#endregion
	}
}
