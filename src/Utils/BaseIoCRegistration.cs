using System;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Common parts of the IoC registration
    /// </summary>
    internal abstract class BaseIoCRegistration : IIoCRegistration
    {
        /// <summary>
        /// Protecting access when creating a single instance of registered type
        /// </summary>
        private readonly object _mutex = new object();

        /// <summary>
        /// Single instance created for this registration
        /// </summary>
        private object _instance = null;

        /// <summary>
        /// Method to create an instance
        /// </summary>
        private readonly Func<IPortableIoC, object> _creation;

        /// <summary>
        /// Constructs a new instance
        /// </summary>
        /// <param name="create">delegate used on creation</param>
        internal BaseIoCRegistration(Func<IPortableIoC, object> create)
        {
            _creation = create;
            this.HasInstance = false;
        }

        /// <summary>
        /// Destroys an instance bound to this registration
        /// </summary>
        public bool DestroyInstance()
        {
            // This first check skips the lock on the common path. It is checked again under the
            // lock because another thread may clear the instance first.
            if (!this.HasInstance)
            {
                return false;
            }

            lock (_mutex)
            {
                if (!this.HasInstance)
                {
                    return false;
                }

                _instance = null;
                this.HasInstance = false;

                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has an instance
        /// </summary>
        /// <value><c>true</c> if has instance; otherwise, <c>false</c>.</value>
        public bool HasInstance { get; private set; }

        /// <summary>
        /// Gets the instance of the registration
        /// </summary>
        /// <param name="ioc">Ioc instance</param>
        /// <param name="createNew"><c>true</c> if it should create a new instance; <c>false</c> uses singleton instance</param>
        /// <returns>Instance of the registration</returns>
        public object GetInstance(IPortableIoC ioc, bool createNew)
        {
            if (createNew)
            {
                // A createNew request always builds a fresh object and leaves the cached singleton
                // untouched.
                return _creation(ioc);
            }
            else if (this.HasInstance)
            {
                return _instance;
            }

            // Double-checked creation means the delegate runs at most once per cached instance,
            // even under concurrent calls. Note that HasInstance is read outside the lock without
            // any volatile guarantee.
            lock (_mutex)
            {
                if (this.HasInstance)
                {
                    return _instance;
                }

                // If _creation throws, HasInstance stays false and the next call tries creation
                // again.
                _instance = _creation(ioc);
                this.HasInstance = true;

                return _instance;
            }
        }

        /// <summary>
        /// Type of this registration
        /// </summary>
        public abstract string Type { get; }
    }
}
