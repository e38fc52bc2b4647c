/*
 * Three levels of how complete an object's data is: stub, metadata, or complete.
 */
namespace VM
{
    public enum CompletenessState_VM
    {
        STUB ,
        METADATA ,
        COMPLETE 
    }
}
