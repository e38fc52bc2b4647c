/*
 * Keeps groups of hit-testable elements and treats them as one flat sequence for position lookups
 * and highlighting.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace VM.ViewerViewModel
{
    public class ElementManager_VM : IElementsManager_VM
    {
        public void AddElements(ICollection<IElement_VM> _elements)
        {
            if(_elements==null)
            {
                return;
            }

            // The collection itself is stored, so later changes to it show up in lookups; adding
            // the same collection twice makes its elements appear twice.
            mElements.Add(_elements);
        }
        public IEnumerable<IElement_VM> GetElementsAtPosition(Point _position, double _tolerance)
        {
            // Lazy: the position test runs when the result is enumerated, against the groups held
            // at that time.
            return GetAllElements().Where(element => element.IsAtPosition(_position, _tolerance));
        }
        public void HighlightElements(IEnumerable<IElement_VM> _elements)
        {
            if (_elements == null)
            {
                return;
            }

            // Every element is set explicitly, so an empty argument clears all highlights, while
            // null leaves them as they are.
            foreach (var element in GetAllElements())
            {
                if(_elements.Contains(element))
                {
                    element.Highlight(true);
                }
                else
                {
                    element.Highlight(false);
                }
            }
        }

        public void ClearAllElements()
        {
            mElements.Clear();
        }
        private IEnumerable<IElement_VM> GetAllElements()
        {
            return mElements.SelectMany(x => x);
        }
        private ICollection<ICollection<IElement_VM>> mElements = new Collection<ICollection<IElement_VM>>();
    }
}
