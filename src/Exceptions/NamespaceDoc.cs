using SolmeLix.Channels.Collections;
namespace SolmeLix.Exceptions
{
    internal class NamespaceDoc
    {
    }
}
