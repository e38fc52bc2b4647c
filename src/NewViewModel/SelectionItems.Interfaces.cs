/*
 * Identifies a selectable node by its ID, root ID and node type, with equality.
 */
using System;

namespace VM.NewViewModel
{
    public interface ISelectionItem : IEquatable<ISelectionItem>
    {
        long ID { get;}
        long RootID { get; }
        NewBL.NodeType Type { get; }
    }    
}
