/*
 * Finds plug-in types in the Providers folder of the install folder and creates one instance of
 * each. LoadProviders goes through the overridable InternalLoadClasses to LoadInstances, which
 * filters the types that LoadPluginTypes gathers. Each file is checked with VerifyFileSignature
 * before it is loaded. A file that fails this check or fails to load, and a type that cannot be
 * created, is logged and skipped, so the list may come back empty. IsTypeOfInterest is a separate
 * test for V1 monitor types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.Commons.Helper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.API.Providers
{
    /// <summary>
    /// Loads the plug-ins of the install folder's Providers folder: only files that carry the
    /// service's own strong-name key.
    /// </summary>
    public class DefaultProviderLoader
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(DefaultProviderLoader));

        public List<Provider> LoadProviders()
        {
            return InternalLoadClasses();
        }

        /// <summary>
        /// A subclass can override this to return a different set of providers.
        /// </summary>
        protected virtual List<Provider> InternalLoadClasses()
        {
            return LoadInstances<Provider>();
        }

        /// <summary>An instance of each concrete type of <typeparamref name="T"/> that the signed plug-ins hold.</summary>
        protected List<T> LoadInstances<T>() where T : class
        {
            var instances = new List<T>();
            // Only concrete classes assignable to T qualify. Activator.CreateInstance needs a
            // public parameterless constructor, and a type without one ends in the catch below.
            foreach (var type in LoadPluginTypes().Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t)))
            {
                try
                {
                    instances.Add((T)Activator.CreateInstance(type));
                }
                catch (Exception e)
                {
                    LOG.Warn($"Unable to create plug-in {type.FullName}. Cause: {e.Message}");
                }
            }
            return instances;
        }

        private IEnumerable<Type> LoadPluginTypes()
        {
            var folder = GetProviderDirPath();
            // With no Providers folder there are no plug-ins, and the result is an empty list
            // rather than an exception.
            if (!Directory.Exists(folder)) return Enumerable.Empty<Type>();

            var types = new List<Type>();
            foreach (var file in Directory.GetFiles(folder, "*" + TouchpointAnalyticsClientConstants.MONITORS_IMPL_EXTENSION))
            {
                if (!VerifyFileSignature(file))
                {
                    LOG.Warn($"Plug-in file {file} is not signed with the service key. Ignored.");
                    continue;
                }
                try
                {
                    // If GetTypes throws, for example because some types fail to load, none of
                    // that file's types are kept.
                    types.AddRange(AssemblyHelper.LoadHPSignedFrom(file).GetTypes());
                }
                catch (Exception e)
                {
                    LOG.Warn($"Unable to load plug-in file {file}. Cause: {e.Message}");
                }
            }
            return types;
        }

        /// <summary>True when the file carries the same strong-name public key as the service.</summary>
        public bool VerifyFileSignature(string file)
        {
            return AssemblyHelper.HasServiceSignature(file);
        }

        public string GetProviderDirPath()
        {
            return Path.Combine(TouchpointAnalyticsClientConstants.ProgramFilesFolder, "Providers");
        }

        /// <summary>A V1 monitor: a concrete class implementing IProvider of an IEnumerable of a MonitorDataClass.</summary>
        public bool IsTypeOfInterest(Type type)
        {
            // A provider qualifies when the type argument of its IProvider<> is assignable to
            // IEnumerable<MonitorDataClass>. IProvider<List<X>> passes when X is a class derived
            // from MonitorDataClass, because IEnumerable is covariant.
            return type.IsClass && !type.IsAbstract && type.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IProvider<>)
                && typeof(IEnumerable<MonitorDataClass>).IsAssignableFrom(i.GetGenericArguments()[0]));
        }
    }
}
