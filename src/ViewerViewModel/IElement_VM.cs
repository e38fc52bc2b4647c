/*
 * Pickable drawn elements: each can report an info text, test whether it lies at a point within a
 * tolerance, and be highlighted. A manager holds the elements and returns or highlights those
 * found at a position.
 */
using System.Collections.Generic;
using System.Windows;

namespace VM.ViewerViewModel
{
    public interface IElement_VM
    {
        string Info { get; }
        bool IsAtPosition(Point _position, double _tolerance);
        void Highlight(bool _value);
    }

    public interface IElementsManager_VM
    {
        void AddElements(ICollection<IElement_VM> _elements);
        void ClearAllElements();
        /// <summary>
        /// The tolerance lets nearby elements be found without an exact hit.
        /// </summary>
        IEnumerable<IElement_VM> GetElementsAtPosition(Point _position, double _tolerance);
        void HighlightElements(IEnumerable<IElement_VM> _elements);
    }
}
