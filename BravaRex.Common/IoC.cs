/*
 * One static Unity container holds every registration and resolution for the process. Singleton
 * registrations use ContainerControlledLifetimeManager, so the first Resolve builds the instance
 * and later ones return that same object. TryResolveAll walks the container's registrations,
 * resolves each named one for T by name, and sends failures to Log, which writes nothing until
 * Log.Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Unity.Lifetime;

namespace BravaRex.Common
{
    /// <summary>
    /// The process's one container; every registration and resolution goes through it.
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Built once when the class loads; registrations are never removed.
        /// </summary>
        private static readonly IUnityContainer Container = new UnityContainer();

        public static void RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            // The container keeps the instance it builds, so every later Resolve<TFrom> returns
            // the same object.
            Container.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager());
        }

        public static void RegisterSingleton<TFrom, TTo>(string name) where TTo : TFrom
        {
            Container.RegisterType<TFrom, TTo>(name, new ContainerControlledLifetimeManager());
        }

        public static void RegisterSingleton(Type from, Type to)
        {
            Container.RegisterType(from, to, new ContainerControlledLifetimeManager());
        }

        public static void RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            // With no lifetime manager, Unity builds a new TTo on each Resolve.
            Container.RegisterType<TFrom, TTo>();
        }

        public static void RegisterInstance<T>(T instance)
        {
            // Resolve<T> returns this object instead of building one.
            Container.RegisterInstance<T>(instance);
        }

        public static void RegisterInstance<T>(string name, T instance)
        {
            Container.RegisterInstance<T>(name, instance);
        }

        public static void RegisterInstance(Type type, object instance)
        {
            Container.RegisterInstance(type, instance);
        }

        public static bool IsRegistered<T>()
        {
            return Container.IsRegistered<T>();
        }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        public static T Resolve<T>(string name)
        {
            return Container.Resolve<T>(name);
        }

        /// <summary>
        /// Every named registration of T.
        /// </summary>
        public static IEnumerable<T> ResolveAll<T>()
        {
            return Container.ResolveAll<T>();
        }

        /// <summary>
        /// Every named registration of T that resolves; one that fails is logged and left out.
        /// </summary>
        public static IEnumerable<T> TryResolveAll<T>()
        {
            var resolved = new List<T>();
            // Only exact matches on the registered type with a name are taken. A registration
            // under a base type, or the unnamed default, is skipped.
            foreach (var registration in Container.Registrations.Where(r => r.RegisteredType == typeof(T) && r.Name != null))
            {
                try
                {
                    // This goes through that registration's lifetime manager, so an already built
                    // singleton comes back again.
                    resolved.Add(Container.Resolve<T>(registration.Name));
                }
                catch (ResolutionFailedException e)
                {
                    // The loop goes on with the next name after logging.
                    Log.LogError(e + "Could not resolve " + typeof(T).Name + " " + registration.Name);
                }
            }

            // The list is empty when nothing matches or every resolve failed.
            return resolved;
        }
    }
}
