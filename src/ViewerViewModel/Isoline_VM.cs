/*
 * Turns one isoline model into lines for the view. The dose value and units come from the model,
 * and the isoline BL fetches isobars for that value in patient coordinates. Those isobars are then
 * transformed into the view's current coordinate system to give PolyLines. The color comes from
 * the fixed color if one is given, otherwise from the BL for the plan, value and dose color
 * palette, and each color change rebuilds Brush. Changes on the model, on the image view
 * properties and the BL's DataUpdated and DoseInitialized events rerun parts of this chain, and
 * Unregister detaches all four subscriptions.
 */
using System;
using BL;
using BaseMath;
using Usuals;
using Isolines.Algo;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using Media = System.Windows.Media;
using Media3D = System.Windows.Media.Media3D;

namespace VM.ViewerViewModel
{
	public class Isoline_VM : IIsoline_VM, IPolyLines_VM, IElement_VM, INotifyPropertyChanged
	{
		#region Private Fields

		private Color mColor = Color.Transparent;
		private DM.IIsolineDM mDataObject;
		private Nullable<Color> mFixedColor;
		private Nullable<double> mValue;
		private DM.DoseUnits mUnits;
		private System.Windows.Media.PointCollection[] mPolyLines;
		private Isolines.Algo.Isobar[] mIsobarsInPatientCS;
		private double mLineThickness;
		private System.Windows.Media.Brush mBrush;
		private Visibility mVisible;
		private Boolean mHighlighted;
		private EventHandler<PlanDataUpdatedEventArgs> mDataUpdatedHandler;
		private EventHandler<PlanDataUpdatedEventArgs> mDoseInitializedHandler;
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;

		#region Constructors
		public Isoline_VM(DM.IIsolineDM _data_object, IIsolineBL _isoline_bl, IImageViewProperties_VM _image_view_properties, Color? _fixed_color = null)
		{
			DataObject = _data_object;
			// These subscriptions are removed again in Unregister, the BL ones through the kept
			// wrappers.
			DataObject.PropertyChanged += DataObject_PropertyChanged;

			ImageViewProperties = _image_view_properties;
			ImageViewProperties.PropertyChanged += ImageViewProperties_PropertyChanged;

			IsolineBL = _isoline_bl;
			mDataUpdatedHandler = EventTools.EventHandlerDispatched<PlanDataUpdatedEventArgs>(IsolineBL_DataUpdated);
			mDoseInitializedHandler = EventTools.EventHandlerDispatched<PlanDataUpdatedEventArgs>(IsolineBL_DoseInitialized);
			IsolineBL.DataUpdated += mDataUpdatedHandler;
			IsolineBL.DoseInitialized += mDoseInitializedHandler;
			// With a fixed color, assigning Color from the model next may rebuild the brush from
			// the model's color. The brush returns to the fixed color once UpdateColor runs, which
			// Update only reaches when the value, plan, coordinate system and frame of reference
			// are all set.
			FixedColor = _fixed_color;
			LineThickness = 2;

			Color = DataObject.Color;

			PolyLinesElement = new PolyLinesElement_VM(this);

			// Builds the first PolyLines and color from the model once all references are set.
			Update();
		}
		#endregion

		#region Public Properties

		public Boolean Highlighted
		{
			get { return mHighlighted; }
			set
			{
				if (value != mHighlighted)
				{
					mHighlighted = value;
					NotifyPropertyChanged();
				}
			}
		}

		public Visibility Visibility
		{
			get { return mVisible; }
			set
			{
				if (mVisible != value)
				{
					mVisible = value;
					NotifyPropertyChanged();
				}
			}
		}

		public Brush Brush
		{
			get { return mBrush; }
			private set
			{
				// UpdateBrush always creates a new brush, so each color change passes this
				// reference check and raises a notification.
				if (!ReferenceEquals(mBrush, value))
				{
					mBrush = value;
					NotifyPropertyChanged();
				}
			}
		}

		public Color Color
		{
			get { return mColor; }
			private set
			{
				if (value != mColor)
				{
					mColor = value;
					UpdateBrush(mColor);
					NotifyPropertyChanged();
				}
			}
		}

		public DM.IIsolineDM DataObject
		{
			get { return mDataObject; }
			private set { mDataObject = value; }
		}

		public String Info { get; }

		public System.Windows.Media.PointCollection[] PolyLines
		{
			get { return mPolyLines; }
			set
			{
				if (value != mPolyLines)
				{
					mPolyLines = value;
					NotifyPropertyChanged();
				}
			}
		}

		public double LineThickness
		{
			get { return mLineThickness; }
			set
			{
				if (mLineThickness != value)
				{
					mLineThickness = value;
					NotifyPropertyChanged();
				}
			}
		}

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

		public double? Value
		{
			get { return mValue; }
			set
			{
				if (mValue != value)
				{
					mValue = value;
					// Refetches the isobars for the new value; a null value leaves the previous
					// isobars in place.
					UpdateIsobarInPatientCS();
					NotifyPropertyChanged();
				}
			}
		}
		#endregion

		/// <summary>
		/// Detaches from the model, the image view properties and both BL events; afterwards this
		/// instance no longer reacts to any of them.
		/// </summary>
		public void Unregister()
		{
			DataObject.PropertyChanged -= DataObject_PropertyChanged;
			ImageViewProperties.PropertyChanged -= ImageViewProperties_PropertyChanged;
			IsolineBL.DataUpdated -= mDataUpdatedHandler;
			IsolineBL.DoseInitialized -= mDoseInitializedHandler;
		}

		public Boolean IsAtPosition(Point _position, Double _tolerance)
		{
			return PolyLinesElement.IsAtPosition(_position, _tolerance);
		}

		public void Highlight(Boolean _value)
		{
			Highlighted = _value;
		}

		#region Private Properties
		private PolyLinesElement_VM PolyLinesElement { get; }

		private Nullable<Color> FixedColor
		{
			get { return mFixedColor; }
			set
			{
				if (value != mFixedColor)
				{
					mFixedColor = value;
					// Clearing the fixed color leaves the current brush as it is until Color next
					// changes.
					if (mFixedColor != null)
					{
						UpdateBrush(mFixedColor.Value);
					}
				}
			}
		}

		private IImageViewProperties_VM ImageViewProperties { get; }

		private Isolines.Algo.Isobar[] IsobarsInPatientCS
		{
			get { return mIsobarsInPatientCS; }
			set
			{
				if (mIsobarsInPatientCS != value)
				{
					mIsobarsInPatientCS = value;
					// Each new isobar array is transformed straight into PolyLines for the current
					// coordinate system.
					UpdateIsobar();
				}
			}
		}

		private IIsolineBL IsolineBL { get; }
		#endregion

		/// <summary>
		/// Only value and units changes rerun Update; other model properties, including its color,
		/// are not picked up here.
		/// </summary>
		private void DataObject_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			if (_sender == DataObject)
			{
				switch (_e.PropertyName)
				{
					case "Value":
					case "Units":
						{
							Update();
							break;
						}
					default:
						break;
				}
			}
		}

		private void ImageViewProperties_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
		{
			if (_sender == ImageViewProperties)
			{
				switch (_e.PropertyName)
				{
					case "CoordinateSystem":
						{
							// Only the extended arguments carry the old and new systems; a plain
							// PropertyChangedEventArgs with this name is ignored.
							Usuals.PropertyChangedExtendedEventArgs<MathNet.Spatial.Euclidean.CoordinateSystem> cs_event_args = _e as Usuals.PropertyChangedExtendedEventArgs<MathNet.Spatial.Euclidean.CoordinateSystem>;
							if (cs_event_args != null)
							{
								UpdateCurrentCS(cs_event_args.OldValue, cs_event_args.NewValue);
							}
							break;
						}
					case "DoseColorPalette":
						{
							UpdateColor();
							break;
						}
					case "FrameOfReference":
						{
							// A new frame of reference needs the isobars refetched in patient
							// coordinates before Update transforms them again.
							UpdateIsobarInPatientCS();
							Update();
							break;
						}
					default:
						break;
				}
			}
		}

		private void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private void Update()
		{
			Value = DataObject.Value;
			Units = DataObject.Units;

			// Without a value, plan, coordinate system or frame of reference no lines can be
			// drawn, so PolyLines is cleared and the color is left as it was.
			if (Value == null ||
				ImageViewProperties.Plan == null ||
				ImageViewProperties.CoordinateSystem == null ||
				ImageViewProperties.FrameOfReference == null)
			{
				PolyLines = null;
				return;
			}

			UpdateIsobar();
			UpdateColor();
		}

		private void UpdateColor()
		{
			if (FixedColor.HasValue)
			{
				Color = FixedColor.Value;
				return;
			}

			if (Value.HasValue)
			{
				var getColor_task = IsolineBL.GetColorAsync(ImageViewProperties.Plan, Value.Value, ImageViewProperties.DoseColorPalette);
				// Only a task that has already finished is used; otherwise the color stays, and a
				// later DataUpdated for the same plan runs this again. A null result also keeps
				// the color.
				if (getColor_task.IsCompleted)
				{
					if (getColor_task.Result != null)
					{
						Color = getColor_task.Result.Value;
					}
				}
			}
		}

		private void UpdateBrush(Color _color)
		{
			// The alpha channel is dropped, so the brush is always opaque.
			Media.Color b_color = Media.Color.FromRgb(_color.R, _color.G, _color.B);
			Brush = new SolidColorBrush(b_color);
		}

		private void UpdateIsobar()
		{
			PolyLines = IsolineBL.TransformIsobars(ImageViewProperties.CoordinateSystem, IsobarsInPatientCS);
		}

		private void UpdateIsobarInPatientCS(Boolean _try_again = true)
		{
			_try_again = false; // Deactivate currently;

			if (Value != null)
			{
				var getIsobar_task = IsolineBL.GetIsobarsInPatientCSAsync(ImageViewProperties.Plan,
														  ImageViewProperties.CoordinateSystem,
														  ImageViewProperties.FrameOfReference,
														  new List<double> { Value.Value },
														  _try_again);
				// An unfinished fetch is not awaited; the isobars stay as they were, and a
				// DoseInitialized event for the current plan calls this again.
				if (getIsobar_task.IsCompleted)
				{
					IsobarsInPatientCS = getIsobar_task.Result;
				}
			}
		}

		private void UpdateCurrentCS(MathNet.Spatial.Euclidean.CoordinateSystem _old_cs, MathNet.Spatial.Euclidean.CoordinateSystem _new_cs)
		{
			// Transform isobars if the moved or rotated but not zoomed.
			if (_old_cs.IsRotatedOrMovedCS(_new_cs))
			{
				UpdateIsobarInPatientCS();
			}

			// Also runs for a zoom alone: Update re-transforms the isobars already held into the
			// new system, and refetches only if the model's value changed.
			Update();
		}

		#region BL events

		private void IsolineBL_DataUpdated(object _sender, PlanDataUpdatedEventArgs _e)
		{
			// Events from any other BL instance, and those for any other plan, are ignored.
			if (_sender != IsolineBL)
				return;

			if (_e.Plan == ImageViewProperties.Plan)
			{
				UpdateColor();
			}
		}

		private void IsolineBL_DoseInitialized(object _sender, PlanDataUpdatedEventArgs _e)
		{
			if (_sender != IsolineBL)
				return;

			if (_e.Plan == ImageViewProperties.Plan)
			{
				// Refetches the isobars for the current plan; the new PolyLines follow through the
				// IsobarsInPatientCS setter.
				UpdateIsobarInPatientCS(false);
			}
		}
		#endregion
	}
}
