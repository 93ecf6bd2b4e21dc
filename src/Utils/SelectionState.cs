namespace SolmeLix.Utils
{
    public enum SelectionState
    {
        /// <summary>
        /// Available is 0, so a new component starts unselected.
        /// </summary>
        Available,  // Not assigned to anything, component can be viewed, and has not been selected by user
        Allocated,  // Chosen to acquire data from and placed in a pipeline, unable to allocate anything else
        Invalid     // Component has errors, state not expected.
    }
}
