// Part of the stand-in for the MVVM framework: a container that creates a class through its
// largest constructor, resolving bound types, singletons and Func<T> factories.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StyletIoC
{
    public interface IStyletIoCBuilder
    {
        IBindTo Bind<TService>();
    }

    public interface IBindTo
    {
        void To<TImplementation>() where TImplementation : class;
    }

    internal class StyletIoCBuilder : IStyletIoCBuilder
    {
        private readonly Dictionary<Type, Type> bindings = new Dictionary<Type, Type>();

        public IBindTo Bind<TService>() => new Binding(bindings, typeof(TService));

        /// <summary>
        /// Each of the singleton types is created once, on first use.
        /// </summary>
        public Container BuildContainer(params Type[] singletons) => new Container(bindings, singletons);

        private class Binding(Dictionary<Type, Type> bindings, Type service) : IBindTo
        {
            public void To<TImplementation>() where TImplementation : class => bindings[service] = typeof(TImplementation);
        }
    }

    internal class Container(Dictionary<Type, Type> bindings, Type[] singletonTypes)
    {
        private readonly Dictionary<Type, object> singletons = new Dictionary<Type, object>();

        public T Get<T>() => (T) Get(typeof(T));

        public object Get(Type type)
        {
            if (singletons.TryGetValue(type, out var singleton))
            {
                return singleton;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            {
                return GetType().GetMethod(nameof(Factory))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(this, null)!;
            }

            var implementation = bindings.TryGetValue(type, out var bound) ? bound : type;
            // Unlike StyletIoC, which takes the largest constructor whose parameters it can all
            // resolve, this stub takes the largest one outright.
            var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var instance = constructor.Invoke(constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray());
            if (singletonTypes.Contains(type))
            {
                singletons[type] = instance;
            }

            return instance;
        }

        public Func<T> Factory<T>() => Get<T>;
    }
}
