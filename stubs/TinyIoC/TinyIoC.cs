// Stand-in for the TinyIoC container (no registry serves it): one registered instance per type.
using System;
using System.Collections.Generic;

namespace TinyIoC
{
    /// <summary>
    /// Resolving an unregistered type throws KeyNotFoundException here, unlike TinyIoC, which can
    /// build concrete classes.
    /// </summary>
    public class TinyIoCContainer
    {
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

        public void Register<TRegister>(TRegister instance)
        {
            lock (instances)
                instances[typeof(TRegister)] = instance;
        }

        public void Register<TRegister, TImplementation>(TImplementation instance) where TImplementation : TRegister
        {
            Register<TRegister>(instance);
        }

        public TRegister Resolve<TRegister>()
        {
            lock (instances)
                return (TRegister)instances[typeof(TRegister)];
        }
    }
}
