using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static Usuals.EventTools;

namespace DM
{
  public class ObjectCompleteness : ICompletenessState
  {
    public ObjectCompleteness(CompletenessStateType _state)
    {
      mCompletenessState = _state;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public CompletenessStateType CompletenessState
    {
      get { return mCompletenessState; }
      set
      {
        if (value != mCompletenessState)
        {
          mCompletenessState = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CompletenessState)));
        }
      }
    }

    private CompletenessStateType mCompletenessState;
  }

  public class DataSourceInfo : IDataSourceInfo
  {
    public DataSourceInfo(string _source)
    {
      Source = _source;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Source { get; }

    public bool SourceAvailable
    {
      get { return File.Exists(Source); }
    }
  }

  /// <summary>
  /// The files an object was read from.
  /// </summary>
  public class DataSourceInfoContainer : IDataSourceInfoContainer
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<AddedEventArgs<IDataSourceInfo>> SourceAdded;

    public event EventHandler<RemovedEventArgs<IDataSourceInfo>> NotLastSourceRemoved;

    public event EventHandler<RemovedEventArgs<IDataSourceInfo>> LastSourceRemoved;

    public IEnumerable<IDataSourceInfo> Sources
    {
      get { lock (mSources) { return mSources.ToList(); } }
    }

    public int Count
    {
      get { lock (mSources) { return mSources.Count; } }
    }

    public void AddSource(string _path)
    {
      DataSourceInfo source;
      lock (mSources)
      {
        if (mSources.Any(s => s.Source == _path))
        {
          return;
        }
        source = new DataSourceInfo(_path);
        mSources.Add(source);
      }
      SourceAdded?.Invoke(this, new AddedEventArgs<IDataSourceInfo>(source));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sources)));
    }

    /// <summary>
    /// Removes the source; true when it was the last one.
    /// </summary>
    public bool RemoveSource(string _path)
    {
      DataSourceInfo source;
      bool last;
      lock (mSources)
      {
        source = mSources.FirstOrDefault(s => s.Source == _path);
        if (source == null)
        {
          return false;
        }
        mSources.Remove(source);
        last = mSources.Count == 0;
      }
      var args = new RemovedEventArgs<IDataSourceInfo>(source);
      (last ? LastSourceRemoved : NotLastSourceRemoved)?.Invoke(this, args);
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sources)));
      return last;
    }

    private readonly List<DataSourceInfo> mSources = new List<DataSourceInfo>();
  }

  /// <summary>
  /// Common part of the objects of the data model: the id given when the object enters the model
  /// (the "database ID" of NewBL), the source files and the load state.
  /// </summary>
  public abstract class DataObject : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public long DbID { get; set; }

    public string UID { get; set; }

    public DataSourceInfoContainer Sources { get; } = new DataSourceInfoContainer();

    public ObjectCompleteness Completeness { get; } = new ObjectCompleteness(CompletenessStateType.COMPLETE);

    public IDataSourceInfoContainer DataSourceInfoInterface
    {
      get { return Sources; }
    }

    public ICompletenessState CompletenessStateInterface
    {
      get { return Completeness; }
    }

    /// <summary>
    /// Sets a field and notifies the change when the value differs.
    /// </summary>
    protected void Set<T>(ref T _field, T _value, [CallerMemberName] string _property_name = "")
    {
      if (!EqualityComparer<T>.Default.Equals(_field, _value))
      {
        _field = _value;
        NotifyPropertyChanged(_property_name);
      }
    }

    public void NotifyPropertyChanged(string _property_name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(_property_name));
    }
  }

  /// <summary>
  /// The plane geometry of an image or of the frames of a dose grid.
  /// </summary>
  public abstract class PixelGrid : DataObject
  {
    /// <summary>
    /// Patient position of the first transmitted pixel (mm).
    /// </summary>
    public double[] Position { get; set; }

    /// <summary>
    /// Direction cosines of the rows and of the columns.
    /// </summary>
    public double[] Orientation { get; set; }

    /// <summary>
    /// Distance between rows and between columns (mm).
    /// </summary>
    public double[] PixelSpacing { get; set; }

    public int Rows { get; set; }

    public int Columns { get; set; }

    public void ReadGeometry(DicomDataset _dataset)
    {
      Position = _dataset.GetDoubles(DicomTags.ImagePositionPatient);
      Orientation = _dataset.GetDoubles(DicomTags.ImageOrientationPatient);
      PixelSpacing = _dataset.GetDoubles(DicomTags.PixelSpacing);
      Rows = _dataset.GetInt(DicomTags.Rows) ?? 0;
      Columns = _dataset.GetInt(DicomTags.Columns) ?? 0;
    }
  }
}
