/*
 * Registration entry reporting whether it holds an instance, returning or destroying it and naming
 * its type; the generic form adds a typed getter.
 */
using System;

namespace SolmeLix.Utils
{
    internal interface IIoCRegistration
    {
        bool HasInstance { get; }
        object GetInstance(IPortableIoC ioc, bool createNew);
        bool DestroyInstance();
        string Type { get; }
    }

    internal interface IIoCRegistration<T> : IIoCRegistration
    {
        T GetTypedInstance(IPortableIoC ioc, bool createNew);
    }
}
