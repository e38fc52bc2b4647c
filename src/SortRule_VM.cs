/*
 * Holds one patient sort rule with an observable sort direction. GetSortRulesList builds the full
 * list of rules for the enum.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VM
{
    public class SortRule_VM : INotifyPropertyChanged
    {
        public SortRule_VM()
        {
        }

        public PatientSortRule Rule { get; set; }

        SortDirection mSortDirection;
        public SortDirection SortDirection
        {
            get { return mSortDirection; }
            set
            {
                if (value != mSortDirection)
                {
                    mSortDirection = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Returns a new collection on each call, one rule per PatientSortRule value in declaration
        /// order. For example, PatientName gets Descending while the other rules keep
        /// default(SortDirection).
        /// </summary>
        public static ObservableCollection<SortRule_VM> GetSortRulesList()
        {
            ObservableCollection<SortRule_VM> rules_list = new ObservableCollection<SortRule_VM>();
            // Builds one rule per enum value in declaration order. PatientName starts descending;
            // all other rules keep the default SortDirection.
            foreach (var item in Enum.GetValues(typeof(PatientSortRule)))
            {
                if(item != null)
                {
                    SortRule_VM sortRuleVM = new SortRule_VM();
                    sortRuleVM.Rule = (PatientSortRule)item;
                    if (sortRuleVM.Rule == PatientSortRule.PatientName)
                        sortRuleVM.SortDirection = SortDirection.Descending;
                    rules_list.Add(sortRuleVM);
                }  
            }
            return rules_list;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the name of the calling property's setter.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
