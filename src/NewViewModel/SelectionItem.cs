/*
 * Immutable key of id, node type and root id used to look up selection state; two items are equal
 * exactly when all three match.
 */
using System;
using System.Runtime.CompilerServices;

using BL;
using NewBL;

using MathNet.Spatial.Euclidean;

using VM.NewViewModel;
using NBL = NewBL;



namespace VM.NewViewModel
{
    public class SelectionItem : ISelectionItem
    {
        public SelectionItem(long _id, NBL.NodeType _type, long _root_id)
        {
            ID = _id;
            Type = _type;
            RootID = _root_id;
        }
        public NBL.NodeType Type { get; }
        public long ID { get; }
        public long RootID { get; }

        public bool Equals(ISelectionItem other)
        {
            return (other != null
                && other.ID == this.ID
                && other.Type == this.Type 
                && other.RootID == this.RootID);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ISelectionItem);
        }

        /// <summary>
        /// Mixes the fields with 23 and 31, truncating each long to its low 32 bits and letting
        /// overflow wrap; e.g. ID 1, Type value 0, RootID 2 gives 686156.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 23;
            unchecked
            {
                hashCode = hashCode * 31 + (int)ID;
                hashCode = hashCode * 31 + (int)Type;
                hashCode = hashCode * 31 + (int)RootID;
            }
            return hashCode;
        }
    }
}
