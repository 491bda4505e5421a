/*
 * Keeps one shared registry that maps a requested type to a stored object or to a factory.
 * Registering a type again replaces its earlier entry. GetServices returns the stored object if
 * there is one; otherwise it runs the factory and keeps the result when the entry is a singleton.
 * All dictionary access happens under a lock on the dictionary, so factories run while that lock
 * is held.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Evdanex.AppStudio.Extensions.DependencyInjection {
    public class ServiceProvider {
        private static ServiceProvider _instance;

        private readonly Dictionary<Type, Item> Cache = new Dictionary<Type, Item>();

        private ServiceProvider() { }

        /// <summary>
        /// EnsureInitialized may build extra instances under a race, but every caller gets the
        /// single stored one.
        /// </summary>
        public static ServiceProvider Instance =>
            LazyInitializer.EnsureInitialized(ref _instance, () => new ServiceProvider());

        public void AddFactory<TInterface>(Func<TInterface> func, bool isSingleton = false) {
            lock (Cache) {
                Cache[typeof(TInterface)] = new Item() { Constructor = () => func(), IsSingleton = isSingleton };
            }
        }
        public void AddSingleton<TInterface>(TInterface obj) {
            lock (Cache) {
                // A null obj leaves neither Object nor Constructor set, so a later lookup reaches
                // the 'misses a constructor' branch.
                Cache[typeof(TInterface)] = new Item() { Object = obj };
            }
        }
        public void AddSingleton<TInterface, T>()
            where T : TInterface, new() {
            lock (Cache) {
                Cache[typeof(TInterface)] = new Item() { Constructor = () => new T(), IsSingleton = true };
            }
        }
        public TInterface GetServices<TInterface>(bool isRequired = true) {
            lock (Cache) {
                Cache.TryGetValue(typeof(TInterface), out var srv);
                if (srv == null) {
                    if (isRequired) {
                        throw new InvalidOperationException($"Service '{typeof(TInterface).FullName}' not registered.");
                    } else {
                        return default;
                    }
                }
                if (srv.Object != null) {
                    return (TInterface)srv.Object;
                }
                if (srv.Constructor != null) {
                    // A singleton factory that returns null stores nothing, so it runs again on
                    // the next lookup.
                    var obj = srv.Constructor();
                    if (srv.IsSingleton) {
                        srv.Object = obj;
                    }
                    return (TInterface)obj;
                }
                if (isRequired) {
                    throw new InvalidOperationException($"Service '{typeof(TInterface).FullName}' misses a constructor.");
                } else {
                    return default;
                }
            }
        }

        private class Item {
            public bool IsSingleton { get; set; }
            public Func<object> Constructor { get; set; }
            public object Object { get; set; }
        }
    }
}
