namespace SolmeLix.Utils
{
    public enum NodeType
    {
        /// <summary>
        /// ROOT is 0, so an unset field reads as ROOT, not NOT_SET.
        /// </summary>
        ROOT,
        PARENT, //aka root group
        LEAF, //aka Channel 
        NOT_SET //undefined
    }
}
