/*
 * Container contract where types register a factory that receives the container. Resolve,
 * TryResolve, CanResolve, Unregister and Destroy find entries by type plus an optional label.
 */
using System;

namespace SolmeLix.Utils
{
    public interface IPortableIoC
    {
        void Register<T>(Func<IPortableIoC, T> creation, string label = "");
        T Resolve<T>(string label = "");
        T Resolve<T>(bool createNew, string label = "");
        bool CanResolve<T>(string label = "");
        bool TryResolve<T>(out T instance, string label = "");
        bool TryResolve<T>(out T instance, bool createNew, string label = "");
        bool Unregister<T>(string label = "");
        bool Destroy<T>(string label = "");
    }
}
