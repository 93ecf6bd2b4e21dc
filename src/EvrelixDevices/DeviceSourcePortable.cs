/*
 * Portable device source that checks the license on every request and returns a new EvrelixDevice
 * carrying this source's Key and License. The base constructor has already checked the license
 * once.
 */
using SolmeLix.Exceptions;
using SolmeLix.Licensing;
using SolmeLix.Utils;



namespace SolmeLix.EvrelixDevices
{
    public class DeviceSourcePortable : DeviceSource
    {
        public DeviceSourcePortable(string key, string license)
            : base(key, license)
        {}


        public override IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier = "Evrelix Pipeline")
        {
            // The license is checked again on each call, not only at construction.
            if (!Licensing.Licensing.VerifyLicense(License, Key))
            {
                throw new PipelineException("Error, product not licensed.");
            }

            // The single type is wrapped in a one-element array so both overloads share the same
            // EvrelixDevice constructor.
            var d = new EvrelixDevice(new[] {type}, uniquePipelineIdentifier)
            {
                Key = Key,
                License = License
            };


            return d;
        }

        /// <summary>
        /// Omitting the identifier gives every device the same default "Evrelix Pipeline" name.
        /// </summary>
        public override IEvrelixDevice GetDataSource(SourceType[] types, string uniquePipelineIdentifier = "Evrelix Pipeline")
        {
            if (!Licensing.Licensing.VerifyLicense(License, Key))
            {
                throw new PipelineException("Error, product not licensed.");
            }
            
            var d = new EvrelixDevice(types, uniquePipelineIdentifier)
            {
                Key = Key,
                License = License
            };

            return d;
        }

    }
}
