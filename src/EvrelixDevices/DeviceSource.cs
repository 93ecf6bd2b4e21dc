using SolmeLix.DataSources;
using SolmeLix.Exceptions;
using System;
using SolmeLix.Licensing;
using SolmeLix.Utils;


namespace SolmeLix.EvrelixDevices
{
    public class DeviceSource : IDeviceSource
    {
        public string License
        {
            set; get;
        }

        public string Key
        {
            set; get;
        }
        
        /// <summary>
        /// Verifies the license at construction and throws PipelineException if it fails, so no
        /// instance exists without a passing check.
        /// </summary>
        public DeviceSource(string key, string license)
        {
            Key = key;
            License = license;
            if (!Licensing.Licensing.VerifyLicense(License, Key))
            {
                throw new PipelineException("Error, product not licensed.");
            }
        }

        /// <summary>
        /// Set one method (an Action with one string argument) that will be called with any API trace strings.  
        /// This is useful if you wish to capture trace messages in a log file, for example.  This function should
        /// be called only during system initialization, since any later calls would cause the initial settings to 
        /// be inconsistently duplicated.  Note that the Action provided will be called from another thread, and
        /// will occasionally be called concurrently from multiple threads.
        /// </summary>
        /// <param name="debugOptions"></param>
        public void SetDebugOutputStream(Action<string, object[]> debugOptions)
        {
            ApiTrace.TraceImplementation = debugOptions;
        }

        /// <summary>
        /// The base verifies the license and then always throws; subclasses such as
        /// DeviceSourcePortable override this to return a device.
        /// </summary>
        public virtual IEvrelixDevice GetDataSource(SourceType type, string uniquePipelineIdentifier)
        {
            if (!Licensing.Licensing.VerifyLicense(License, Key))
            {
                throw new PipelineException("Error, product not licensed.");
            }

            throw new System.Exception("Data source not implemented.");
        }

        /// <summary>
        /// Same behaviour as the single-type overload: license check first, then always throws.
        /// </summary>
        public virtual IEvrelixDevice GetDataSource(SourceType[] types, string uniquePipelineIdentifier)
        {
            if (!Licensing.Licensing.VerifyLicense(License, Key))
            {
                throw new PipelineException("Error, product not licensed.");
            }

            throw new System.Exception("Data source not implemented.");
        }


    }
}
