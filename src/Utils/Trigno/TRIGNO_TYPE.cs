/*
 * Device types numbered from zero, with BASESTATION 0 through LINK 3.
 */
namespace SolmeLix.Utils.Trigno
{
    public enum TRIGNO_TYPE
    {
        BASESTATION = 0,
        CENTRO,
        LITE,
        LINK
    }
}
