/*
 * Declares an empty internal class in the DataSource namespace, with no members.
 */
using SolmeLix.Channels;
using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    internal class NamespaceDoc
    {} 
}
