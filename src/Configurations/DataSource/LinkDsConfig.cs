/*
 * Data source config built with the TrignoLink type that keeps a private link mode, which the
 * constructor sets to BT.
 */
using SolmeLix.Utils;

namespace SolmeLix.Configurations.DataSource
{
    public class LinkDsConfig : DataSourceConfig
    {
        private LinkMode mMode;

        private enum LinkMode
        {
            BT,
            ANT
        }
        
        public LinkDsConfig() : base(ConfigType.TrignoLink)
        {
            mMode = LinkMode.BT;
        }
    }
}
