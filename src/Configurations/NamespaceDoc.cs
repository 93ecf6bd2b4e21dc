namespace SolmeLix.Configurations
{
    /// <summary>
    /// Contains all classes used to define the external contract for consuming Configurations within the Library.  This allows labs to be permanently saved to file, have information
    /// transferred via REST APIs for storage in the cloud, etc.
    /// </summary>
    class NamespaceDoc
    {
    }
}
