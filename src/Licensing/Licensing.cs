/*
 * Checks a license string against a key with the Portable.Licensing library and reports only pass
 * or fail. Each validation failure is traced, and any exception (such as an unparsable license)
 * turns into false instead of reaching the caller.
 */
using System;
using System.Collections.Generic;

namespace SolmeLix.Licensing
{
    internal static class Licensing
    {
        public static bool VerifyLicense(string l, string key)
        {

            try
            {
                var license = Portable.Licensing.License.Load(l);

                if (l == null)
                {
                    return false;
                }

                if (key == "")
                {
                    return false;
                }

                // The expiration date is checked only for Trial licenses, while the signature is
                // checked against the key for every license.
                IEnumerable<Portable.Licensing.Validation.IValidationFailure> failures = license.Validate()
                        .ExpirationDate()
                        .When(li => li.Type == Portable.Licensing.LicenseType.Trial)
                        .And()
                        .Signature(key)
                        .AssertValidLicense();

                bool failed = false;

                // Each failure is logged before the result is decided, so one failure is enough to
                // reject the license but all of them are reported.
                foreach (var failure in failures)
                {
                    Utils.ApiTrace.Message(failure.GetType().Name + ": " + failure.Message + " - " + failure.HowToResolve);
                    failed = true;
                }

                if (failed)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Parsing or validation errors are swallowed, so callers see the same false as for
                // an invalid license.
                return false;
            }
        }

        
    }
}
