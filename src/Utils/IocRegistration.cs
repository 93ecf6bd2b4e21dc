using System;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Single IoC registration
    /// </summary>
    /// <typeparam name="T">Type of the registration</typeparam>
    internal class IocRegistration<T> : BaseIoCRegistration, IIoCRegistration<T>
    {
        /// <summary>
        /// Hash code for this instance
        /// </summary>
        private readonly int _hashCode;

        /// <summary>
        /// Type name of the registration
        /// </summary>
        private readonly string _typeName;

        /// <summary>
        /// Constructs a new registration
        /// </summary>
        /// <param name="create">instance creation delegate</param>
        public IocRegistration(Func<IPortableIoC, T> create)
            : base(new Func<IPortableIoC, object>((ioc) => create(ioc)))
        {
            // Identity comes from the full type name only. Two registrations of the same T are
            // equal whatever their creation delegates.
            var typeName = typeof(T).FullName;
            if (string.IsNullOrEmpty(typeName))
            {
                throw new InvalidOperationException("Cannot create a non-typed registration.");
            }

            // The hash is taken from the same name that Equals compares, which keeps the two
            // consistent.
            _hashCode = typeName.GetHashCode();
            _typeName = typeName;
        }
        
        /// <summary>
        /// Gets the instance of the registration
        /// </summary>
        /// <param name="ioc">Ioc instance</param>
        /// <param name="createNew"><c>true</c> if it should create a new instance; <c>false</c> uses singleton instance</param>
        /// <returns>Instance of the registration</returns>
        public T GetTypedInstance(IPortableIoC ioc, bool createNew)
        {
            // The cast throws InvalidCastException if the delegate returned an object that is not
            // a T.
            return (T)this.GetInstance(ioc, createNew);
        }

        /// <summary>
        /// Type of this registration
        /// </summary>
        public override string Type
        {
            get
            {
                return _typeName;
            }
        }

        /// <summary>
        /// Determines if this instance is equal to another one
        /// </summary>
        /// <param name="obj">Other object</param>
        /// <returns><c>true</c> if they are the same; <c>false</c> otherwise.</returns>
        public override bool Equals(object obj)
        {
            return obj is IocRegistration<T>
                    && ((IocRegistration<T>)obj).Type.Equals(this.Type);
        }

        /// <summary>
        /// Determines the hash code of this instance
        /// </summary>
        /// <returns>Hash code of this instance</returns>
        public override int GetHashCode()
        {
            // Since this type name cannot be null, we might as well just pre-calc once
            return _hashCode;
        }
    }
}
