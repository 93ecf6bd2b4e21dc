/*
 * Keeps one process-wide table of factories, keyed by service type and label, that is created the
 * first time Instance is read. Register wraps a factory in an IocRegistration. The Resolve and
 * TryResolve overloads look up the same key and hand this container to the registration to get the
 * value. Unregister removes the entry, while Destroy keeps it and calls DestroyInstance on it.
 */
using System;
using System.Collections.Concurrent;

namespace SolmeLix.Utils
{
    /// <summary>
    /// Process-wide container behind IPortableIoC, created lazily on first use.
    /// </summary>
    public sealed class PortableIoc : IPortableIoC
    {
        /// <summary>
        /// With the default Lazy mode, the container is built once even when threads race on first
        /// access.
        /// </summary>
        private static readonly Lazy<PortableIoc> Lazy = new Lazy<PortableIoc>(() => new PortableIoc());
        public static PortableIoc Instance { get { return Lazy.Value; } }

        /// <summary>
        /// IocRegistration compares only the type name, so the label is part of the key here.
        /// </summary>
        private readonly ConcurrentDictionary<(Type, string), IIoCRegistration> mRegistrations = new ConcurrentDictionary<(Type, string), IIoCRegistration>();

        private PortableIoc() { }

        public void Register<T>(Func<IPortableIoC, T> creation, string label = "")
        {
            // A second registration under the same type and label replaces the first.
            mRegistrations[(typeof(T), label)] = new IocRegistration<T>(creation);
        }

        public T Resolve<T>(string label = "")
        {
            return Resolve<T>(false, label);
        }

        public T Resolve<T>(bool createNew, string label = "")
        {
            if (!TryResolve(out T instance, createNew, label))
            {
                // The default label "" is its own key, so a type registered only under another
                // label lands here.
                throw new InvalidOperationException("Nothing is registered for " + typeof(T).FullName + " with label '" + label + "'.");
            }
            return instance;
        }

        public bool CanResolve<T>(string label = "")
        {
            // Checks only that the key exists and does not run the factory.
            return mRegistrations.ContainsKey((typeof(T), label));
        }

        public bool TryResolve<T>(out T instance, string label = "")
        {
            return TryResolve(out instance, false, label);
        }

        public bool TryResolve<T>(out T instance, bool createNew, string label = "")
        {
            if (mRegistrations.TryGetValue((typeof(T), label), out var registration))
            {
                // The entry under typeof(T) is the one Register built for T, so this cast matches.
                instance = ((IIoCRegistration<T>)registration).GetTypedInstance(this, createNew);
                return true;
            }
            instance = default;
            return false;
        }

        public bool Unregister<T>(string label = "")
        {
            return mRegistrations.TryRemove((typeof(T), label), out _);
        }

        public bool Destroy<T>(string label = "")
        {
            // Returns false when nothing is registered or when DestroyInstance returns false; the
            // entry stays registered either way.
            return mRegistrations.TryGetValue((typeof(T), label), out var registration) && registration.DestroyInstance();
        }
    }
}
