// Replacement for the outside package Portable.Licensing, which no registry serves here. Written from the
// project's one caller (src/Licensing/Licensing.cs) with only the members it calls. It loads the licence XML
// and runs the validation chain the caller builds. It cannot verify a signature, so its signature check
// always reports a failure: every licence is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Portable.Licensing.Validation;

namespace Portable.Licensing
{
    public enum LicenseType { Trial, Standard }

    public class License
    {
        private readonly XElement mXml;

        private License(XElement xml)
        {
            mXml = xml;
        }

        /// <summary>Parses a licence document; a null or malformed text throws.</summary>
        public static License Load(string xml)
        {
            return new License(XElement.Parse(xml));
        }

        public LicenseType Type
        {
            get { return (LicenseType)Enum.Parse(typeof(LicenseType), Value("Type") ?? "Trial", true); }
        }

        public DateTime Expiration
        {
            get
            {
                var text = Value("Expiration");
                return text == null ? DateTime.MinValue : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            }
        }

        public IStartValidationChain Validate()
        {
            return new ValidationChain(this);
        }

        private string Value(string name)
        {
            return mXml.Element(name)?.Value;
        }
    }
}

namespace Portable.Licensing.Validation
{
    public interface IValidationFailure
    {
        string Message { get; }
        string HowToResolve { get; }
    }

    public interface IStartValidationChain
    {
        IValidationChain ExpirationDate();
        IValidationChain Signature(string publicKey);
    }

    public interface IAddAdditionalValidationChain
    {
        IStartValidationChain And();
        IEnumerable<IValidationFailure> AssertValidLicense();
    }

    public interface IValidationChain : IAddAdditionalValidationChain
    {
        IAddAdditionalValidationChain When(Predicate<License> predicate);
    }

    public class LicenseExpiredValidationFailure : IValidationFailure
    {
        public string Message { get { return "The licence has expired."; } }
        public string HowToResolve { get { return "Obtain a licence that has not expired."; } }
    }

    public class InvalidSignatureValidationFailure : IValidationFailure
    {
        public string Message { get { return "The licence signature could not be verified."; } }
        public string HowToResolve { get { return "This build cannot verify licence signatures; no licence is accepted."; } }
    }

    internal class ValidationChain : IValidationChain, IStartValidationChain
    {
        private class Validator
        {
            public Func<License, IValidationFailure> Check;
            public Predicate<License> When = l => true;
        }

        private readonly License mLicense;
        private readonly List<Validator> mValidators = new List<Validator>();

        public ValidationChain(License license)
        {
            mLicense = license;
        }

        public IValidationChain ExpirationDate()
        {
            return Add(l => l.Expiration < DateTime.UtcNow ? new LicenseExpiredValidationFailure() : null);
        }

        public IValidationChain Signature(string publicKey)
        {
            // The publicKey argument is ignored here, unlike Portable.Licensing, whose Signature
            // check verifies the licence's signature against that key.
            return Add(l => new InvalidSignatureValidationFailure());
        }

        /// <summary>Applies to the validator added last.</summary>
        public IAddAdditionalValidationChain When(Predicate<License> predicate)
        {
            mValidators.Last().When = predicate;
            return this;
        }

        public IStartValidationChain And()
        {
            return this;
        }

        public IEnumerable<IValidationFailure> AssertValidLicense()
        {
            return mValidators.Where(v => v.When(mLicense)).Select(v => v.Check(mLicense)).Where(f => f != null).ToList();
        }

        private ValidationChain Add(Func<License, IValidationFailure> check)
        {
            mValidators.Add(new Validator { Check = check });
            return this;
        }
    }
}
