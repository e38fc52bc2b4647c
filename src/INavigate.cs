/*
 * Paging contract: the caller applies a list of pages and steps forward or back, with flags
 * reporting where it stands.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace VM
{
    public interface INavigate : INotifyPropertyChanged
    {
        bool HasNextPage { get; set; }
        bool HasPreviousPage { get; set; }
        bool IsFirstPage { get; set; }
        void ApplyPages(IList<object> _pages);
        object NextPage();
        object PreviousPage();
    }
}
