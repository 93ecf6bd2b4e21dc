/*
 * Pairs a command name with its value, both strings set together by the constructor.
 */
using SolmeLix.Events;
using SolmeLix.Utils;


namespace SolmeLix.Components.Trigno
{
    internal struct ApiCommand
    {
        public string CName;
        public string CValue;

        public ApiCommand(string n, string v)
        {
            CName = n; CValue = v;
        }
    }
}
