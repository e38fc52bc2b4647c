/*
 * Types for user-facing messages. Each message has a kind, an ID, text and a read-only timestamp.
 * A container with change notification exposes messages read-only and accepts both ordinary and
 * persistent additions.
 */
using System;
using System.ComponentModel;

namespace VM
{
    public enum InformationType
    {
        INFORMATION,
        WARNING,
        NO_DATABASE
    }

    public enum ErrorWarning_VM
    {
        UNEXPECTED_LOADING_ERROR,
        CLIENT_DATABASE_CONNECTION_ERROR
    }

    public interface IInformation
    {
        InformationType Type { get; set; }
        UInt64 ID { get; set; }
        string Text { get; set; }
        DateTime Time { get; }
    }

    public interface IInformationContainer: INotifyPropertyChanged
    {
        /// <summary>
        /// Items are typed as object, and they are added only through the two methods below.
        /// </summary>
        System.Collections.ObjectModel.ReadOnlyObservableCollection<object> Information { get; }
        void AddInformation(object _information);
        void AddPersistentInformation(object _information);
    }
}
