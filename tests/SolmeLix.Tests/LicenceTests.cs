/*
 * Checks that a licence without a valid signature is refused, both by the device source and by
 * AeroPy. After the refusal, AeroPy stays unvalidated and ScanSensors gives null with a console
 * message. A second class checks that PortableIoc registration is keyed by label, replaced on
 * re-registration, and gone after Unregister.
 */
using System;
using System.IO;
using Aero;
using SolmeLix.EvrelixDevices;
using SolmeLix.Exceptions;
using SolmeLix.Utils;
using Xunit;

namespace SolmeLix.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// The expiry lies far in the future, so the expiration check alone would pass and any
        /// refusal must come from the signature check.
        /// </summary>
        private const string MadeUpLicence =
            "<License><Id>1</Id><Type>Standard</Type><Expiration>Fri, 01 Jan 2100 00:00:00 GMT</Expiration>" +
            "<Quantity>1</Quantity><Signature>AAAA</Signature></License>";

        [Fact]
        public void DeviceSourceRefusesAMadeUpLicence()
        {
            Assert.Throws<PipelineException>(() => new DeviceSourcePortable("a-key", MadeUpLicence));
        }

        [Fact]
        public void AeroPyRefusesAndStaysUnvalidated()
        {
            var aero = new AeroPy();
            Assert.Throws<PipelineException>(() => aero.ValidateBase("a-key", MadeUpLicence));
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to check ScanSensors' message. The finally block restores
            // the console even when the assertion fails.
            Console.SetOut(output);
            try
            {
                Assert.Null(aero.ScanSensors());
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("not validated", output.ToString());
        }
    }

    public class PortableIocTests
    {
        [Fact]
        public void RegisterReplaceResolveUnregister()
        {
            // Instance is shared across tests, so both labels are unregistered at the end to leave
            // nothing registered.
            var ioc = PortableIoc.Instance;
            ioc.Register<string>(x => "first", "label");
            // A second registration under the same label replaces the first, so Resolve gives
            // "second".
            ioc.Register<string>(x => "second", "label");
            ioc.Register<string>(x => "other", "another");
            Assert.Equal("second", ioc.Resolve<string>("label"));
            Assert.Equal("other", ioc.Resolve<string>("another"));
            Assert.True(ioc.Unregister<string>("label"));
            Assert.False(ioc.CanResolve<string>("label"));
            Assert.False(ioc.TryResolve<string>(out _, "label"));
            // Resolving a label that was unregistered throws.
            Assert.Throws<InvalidOperationException>(() => ioc.Resolve<string>("label"));
            Assert.True(ioc.Unregister<string>("another"));
        }
    }
}
