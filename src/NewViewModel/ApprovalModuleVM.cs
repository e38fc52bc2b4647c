/*
 * Bindable holder for approval details: reviewer name, review time, approval status and an info
 * string. The parameterless constructor leaves everything at default, so values must be assigned
 * through the setters, each of which raises PropertyChanged only when the new value differs.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM.NewViewModel
{
    public class ApprovalModuleVM : INotifyPropertyChanged
    {
        // private data members
        private ApprovalStatusVM mApprovalStatus;
        /// <summary>
        /// Nullable, so a missing review time stays null rather than a default date.
        /// </summary>
        private DateTime? mReviewDateTime;
        private string mReviewerName;
        private string mInfoString;

        // CTORS
        public ApprovalModuleVM() { }

        // PUBLIC PROPERTIES
        public string ReviewerName
        {
            get
            {
                return mReviewerName;
            }
            set
            {
                if (value != mReviewerName)
                {
                    mReviewerName = value;
                    NotifyPropertyChanged("ReviewerName");
                }
            }
        }
        public DateTime? ReviewDateTime
        {
            get
            {
                return mReviewDateTime;
            }
            set
            {
                // Comparison of nullable dates: null to null raises nothing, and null to a value
                // raises a change.
                if (value != mReviewDateTime)
                {
                    mReviewDateTime = value;
                    NotifyPropertyChanged("ReviewDateTime");
                }
            }
        }
        public ApprovalStatusVM ApprovalStatus
        {
            get
            {
                return mApprovalStatus;
            }
            set
            {
                if (value != mApprovalStatus)
                {
                    mApprovalStatus = value;
                    NotifyPropertyChanged("ApprovalStatus");
                }
            }
        }
        public string InfoString
        {
            get
            {
                return mInfoString;
            }
            set
            {
                if (value != mInfoString)
                {
                    mInfoString = value;
                    NotifyPropertyChanged("InfoString");
                }
            }
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises nothing when no handler is attached; the setters pass the property name
        /// explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName="")
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
