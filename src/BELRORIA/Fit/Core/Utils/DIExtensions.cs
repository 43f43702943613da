/*
 * Registers a service only when the collection has no descriptor with the same service type and
 * the same lifetime, then returns the collection so calls can be chained. Each public overload
 * mirrors one AddSingleton or AddTransient overload and calls ContainsSingletonType or
 * ContainsTransientType first. When that check finds a match it adds nothing, so the first
 * registration of a type wins. The implementation type, factory or instance is never compared, and
 * scoped registrations are never checked.
 */
using System;
using Microsoft.Extensions.DependencyInjection;


namespace BELRORIA.Fit.Core.Utils
{
    public static class DIExtensions
    {
        /// <summary>
        /// Linear scan over every descriptor; a match needs Singleton lifetime and an exact
        /// ServiceType equality, so a transient or scoped entry for the same type returns false.
        /// </summary>
        static private bool ContainsSingletonType(this IServiceCollection services, Type t)
        {
            foreach (var svc in services)
            {
                if (svc.Lifetime == ServiceLifetime.Singleton && svc.ServiceType == t)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same scan for Transient lifetime; after AddSingleton&lt;IFoo, FooA&gt;() this returns
        /// false for IFoo, so AddTransientIfNotExists&lt;IFoo, FooB&gt;() still adds a transient
        /// entry.
        /// </summary>
        static private bool ContainsTransientType(this IServiceCollection services, Type t)
        {
            foreach (var svc in services)
            {
                if (svc.Lifetime == ServiceLifetime.Transient && svc.ServiceType == t)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Generic shortcuts that pass typeof(T) to the Type-based checks used by the overloads
        /// below.
        /// </summary>
        static private bool ContainsSingletonType<T>(this IServiceCollection services) { return services.ContainsSingletonType(typeof(T)); }

        static private bool ContainsTransientType<T>(this IServiceCollection services) { return services.ContainsTransientType(typeof(T)); }

        /// <summary>
        /// Checks TService, not TImplementation: after AddSingleton&lt;IFoo, FooA&gt;(), calling
        /// this with a factory for FooB leaves FooA as the only IFoo singleton.
        /// </summary>
        static public IServiceCollection AddSingletonIfNotExists<TService, TImplementation>(this IServiceCollection services, Func<IServiceProvider, TImplementation> implementationFactory)
            where TService : class where TImplementation : class, TService
        {
            if (!services.ContainsSingletonType<TService>())
                services.AddSingleton<TService, TImplementation>(implementationFactory);

            return services;
        }

        /// <summary>
        /// Service and implementation share one type here; the factory is only stored, not called,
        /// and only when the type is missing.
        /// </summary>
        static public IServiceCollection AddSingletonIfNotExists<TService>(this IServiceCollection services, Func<IServiceProvider, TService> implementationFactory) where TService : class
        {
            if (!services.ContainsSingletonType<TService>())
                services.AddSingleton<TService>(implementationFactory);
            return services;
        }

        /// <summary>
        /// Registers TService as its own implementation, built by the container when first
        /// resolved, unless a singleton for TService already exists.
        /// </summary>
        static public IServiceCollection AddSingletonIfNotExists<TService>(this IServiceCollection services) where TService : class
        {
            if (!services.ContainsSingletonType<TService>())
                services.AddSingleton<TService>();
            return services;
        }

        static public IServiceCollection AddSingletonIfNotExists(this IServiceCollection services, Type serviceType)
        {
            if (!services.ContainsSingletonType(serviceType))
                services.AddSingleton(serviceType);
            return services;
        }

        static public IServiceCollection AddSingletonIfNotExists<TService, TImplementation>(this IServiceCollection services)
            where TService : class where TImplementation : class, TService
        {
            if (!services.ContainsSingletonType<TService>())
                services.AddSingleton<TService, TImplementation>();
            return services;
        }

        /// <summary>
        /// Non-generic factory form; skipped when any singleton with this exact service type is
        /// registered, whatever it was built from.
        /// </summary>
        static public IServiceCollection AddSingletonIfNotExists(this IServiceCollection services, Type serviceType, Func<IServiceProvider, object> implementationFactory)
        {
            if (!services.ContainsSingletonType(serviceType))
                services.AddSingleton(serviceType, implementationFactory);
            return services;
        }

        static public IServiceCollection AddSingletonIfNotExists(this IServiceCollection services, Type serviceType, Type implementationType)
        {
            if (!services.ContainsSingletonType(serviceType))
                services.AddSingleton(serviceType, implementationType);
            return services;
        }

        /// <summary>
        /// Registers a prebuilt instance; if a singleton for TService already exists, the instance
        /// passed in is ignored and the existing registration is kept.
        /// </summary>
        static public IServiceCollection AddSingletonIfNotExists<TService>(this IServiceCollection services, TService implementationInstance) where TService : class
        {
            if (!services.ContainsSingletonType<TService>())
                services.AddSingleton<TService>(implementationInstance);
            return services;
        }

        static public IServiceCollection AddSingletonIfNotExists(this IServiceCollection services, Type serviceType, Object implementationInstance)
        {
            if (!services.ContainsSingletonType(serviceType))
                services.AddSingleton(serviceType, implementationInstance);
            return services;
        }

        /// <summary>
        /// Transient counterparts of the singleton overloads, each guarded only by
        /// ContainsTransientType, so they can add a transient entry beside an existing singleton of
        /// the same type.
        /// </summary>
        static public IServiceCollection AddTransientIfNotExists<TService, TImplementation>(this IServiceCollection services, Func<IServiceProvider, TImplementation> implementationFactory)
            where TService : class where TImplementation : class, TService
        {
            if (!services.ContainsTransientType<TService>())
                services.AddTransient<TService, TImplementation>(implementationFactory);

            return services;
        }

        static public IServiceCollection AddTransientIfNotExists<TService>(this IServiceCollection services, Func<IServiceProvider, TService> implementationFactory) where TService : class
        {
            if (!services.ContainsTransientType<TService>())
                services.AddTransient<TService>(implementationFactory);
            return services;
        }

        static public IServiceCollection AddTransientIfNotExists<TService>(this IServiceCollection services) where TService : class
        {
            if (!services.ContainsTransientType<TService>())
                services.AddTransient<TService>();
            return services;
        }

        /// <summary>
        /// Repeated calls with the same type add at most one transient entry; later calls return
        /// the collection unchanged.
        /// </summary>
        static public IServiceCollection AddTransientIfNotExists(this IServiceCollection services, Type serviceType)
        {
            if (!services.ContainsTransientType(serviceType))
                services.AddTransient(serviceType);
            return services;
        }

        static public IServiceCollection AddTransientIfNotExists<TService, TImplementation>(this IServiceCollection services)
            where TService : class where TImplementation : class, TService
        {
            if (!services.ContainsTransientType<TService>())
                services.AddTransient<TService, TImplementation>();
            return services;
        }

        static public IServiceCollection AddTransientIfNotExists(this IServiceCollection services, Type serviceType, Func<IServiceProvider, object> implementationFactory)
        {
            if (!services.ContainsTransientType(serviceType))
                services.AddTransient(serviceType, implementationFactory);
            return services;
        }

        static public IServiceCollection AddTransientIfNotExists(this IServiceCollection services, Type serviceType, Type implementationType)
        {
            if (!services.ContainsTransientType(serviceType))
                services.AddTransient(serviceType, implementationType);
            return services;
        }

    }
}
