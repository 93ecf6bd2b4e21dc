/*
 * Component settings of the TrignoLink config type, adding a one-byte connection interval that
 * defaults to 20.
 */
using SolmeLix.Configurations;

namespace SolmeLix.Utils.TrignoLink
{
    public class TrignoLinkCompConfig : ComponentConfig
    {
        public byte BT_ConnectionInterval = 20; //ms 7.5, 15, 20

        public TrignoLinkCompConfig() : base(ConfigType.TrignoLink)
        {
        }
    }
}
