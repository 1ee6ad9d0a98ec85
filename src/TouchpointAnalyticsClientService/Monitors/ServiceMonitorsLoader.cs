/*
 * Finds monitor implementations in assemblies loaded from the provider directory and turns each
 * one into a Monitor whose statistic summary comes from attributes on its data class. LoadMonitors
 * drives the flow: GetServiceMonitorImpls gets assemblies through GetAssembliesToInspect,
 * LoadFromMonitorFolder and RetrieveComponents, and keeps the types that IsTypeOfInterest accepts.
 * Each candidate's module file must pass VerifyFileSignature before its interfaces are read.
 * ExtractStatistics sends the data class's properties and their statistics attributes to a
 * StatisticCreator. GetSubscriberImpls scans the same assemblies for IObserverModel<> classes.
 * Each call scans the folder and loads its files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using IXVEVO.TouchpointAnalyticsClient.API.Providers;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Monitoring;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute;
using IXVEVO.TouchpointAnalyticsClient.Service.Monitors.Statistic;

namespace IXVEVO.TouchpointAnalyticsClient.Service.Monitors
{
    internal class ServiceMonitorsLoader : DefaultProviderLoader
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(ServiceMonitorsLoader));

        /// <summary>
        /// Load the monitors, across all 
        /// </summary>
        /// <returns>The List of Monitors</returns>
        public List<Monitor> LoadMonitors()
        {
            var monitors = new List<Monitor>();

            // Never null as written; an empty list just yields no monitors.
            var implementations = GetServiceMonitorImpls();

            if (implementations != null)
                foreach (Type requiredImpl in implementations)
                {
                    //Do nothing with file if does not pass signature
                    if (!VerifyFileSignature(requiredImpl.Module.FullyQualifiedName))
                        continue;

                    // Only the interfaces' generic arguments are looked at, never the base class
                    // chain, to find the data class the monitor produces.
                    var intfs = requiredImpl.GetInterfaces();
                    if (intfs != null)
                        foreach (Type intf in intfs)
                        {
                            if (intf.IsGenericType)
                            {
                                var genArgs = intf.GetGenericArguments();
                                if (genArgs != null)
                                    foreach (Type arg in genArgs)
                                    {
                                        //Verify if Type implements IEnumerable, and extract the Type
                                        if (typeof(IEnumerable<MonitorDataClass>).IsAssignableFrom(arg))
                                        {
                                            // In the example this yields [CpuData]; an array
                                            // argument such as CpuData[] also passes the test
                                            // above but has no generic arguments, so the length
                                            // check skips it.
                                            var types = arg.GetGenericArguments();

                                            if (types != null && types.Length > 0)
                                            {
                                                // One monitor is added per matching generic
                                                // argument, so a type with two qualifying interfaces
                                                // produces two Monitor entries.
                                                var monitor = new Monitor(requiredImpl);
                                                // ExtractStatistics always returns a list holding
                                                // one group, or an empty list when the type is not a
                                                // MonitorDataClass.
                                                monitor.Summary = new StatisticSummary(ExtractStatistics(types[0]));
                                                monitors.Add(monitor);
                                            }
                                        }
                                    }
                            }

                        }
                }

            return monitors;
        }


        /// <summary>
        /// Extract the Statistics attributes from the Monitor Data Contract
        /// </summary>
        /// <param name="dcType">Monitor Data Class</param>
        /// <returns>A list of stats</returns>
        private List<StatisticGroup> ExtractStatistics(Type dcType)
        {
            var creator = new StatisticCreator();
            var result = new List<StatisticGroup>();
            var props = new List<PropertyInfo>();

            IEnumerable<Attribute> propAttributes = null;
            List<StatisticsAttribute> statAttr = null;

            // With a non MonitorDataClass type the summary gets an empty list and no properties
            // are registered.
            if (!typeof(MonitorDataClass).IsAssignableFrom(dcType)) return result;

            // Interface properties are gathered first, then the class's own public properties, so
            // the creator sees them in that order.
            var interfaces = dcType.GetInterfaces();
            if (interfaces != null)
                foreach (var intf in interfaces)
                    props.AddRange(intf.GetProperties());

            props.AddRange(dcType.GetProperties());

            if (props != null)
                foreach (var prop in props)
                {
                    // These two names are always skipped by name alone, whatever attributes they
                    // carry.
                    if (prop.Name.Equals("DateTime") || prop.Name.Equals("Instance")) continue;
                    propAttributes = prop.GetCustomAttributes();
                    statAttr = new List<StatisticsAttribute>();

                    //Get only the Statistics Attributes
                    if (propAttributes != null)
                        foreach (var attr in propAttributes)
                        {
                            // Only attributes whose direct base type is StatisticsAttribute are
                            // kept; StatisticsAttribute itself or a type two levels below it is
                            // ignored.
                            if (attr.GetType().BaseType == typeof(StatisticsAttribute))
                                statAttr.Add((StatisticsAttribute)attr);
                        }

                    //MODIFIED STATISTICS WHEN WE HAVE GROUP BY
                    //Some properties will be modified early to create a group when we find GroupBy statistic.
                    var containsGroupByRule = statAttr.Any(stsAttr => stsAttr.GetType() == typeof(GroupBy));

                    // The group-by branch keeps this empty array, so grouped properties are
                    // registered without any statistics.
                    StatisticsAttribute[] statArray = new StatisticsAttribute[0];
                    if (!containsGroupByRule)
                    {
                        //There are no Group By so we do the normal flow
                        statArray = statAttr.ToArray();

                        // If the property has a JsonProperty attribute set, we have to use that name as the 
                        // property name, otherwise, the client will not load properly
                        var jsonProperty = prop.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>();
                        if (jsonProperty != null)
                        {
                            // The key is the JsonProperty name, or the CLR property name when that
                            // attribute sets no name.
                            string jsonKey = GetJsonPropertyKey(prop, propAttributes);
                            // The last argument is true only for a property named
                            // SamplePointsActual.
                            creator.AddProperty(jsonKey, prop, statArray, prop.Name.Equals("SamplePointsActual"));
                        }
                        else
                        {
                            // Without JsonProperty the creator is given just the property and its
                            // statistics.
                            creator.AddProperty(prop, statArray);
                        }
                    }
                    else
                    {
                        //There are Group By
                        string jsonKey = GetJsonPropertyKey(prop, propAttributes);
                        // A group-by property always uses the JSON key (falling back to its name),
                        // no statistics and a false flag.
                        creator.AddProperty(jsonKey, prop, statArray, false);
                        continue;

                    }
                }


            // All properties of the data class end up in this single StatisticGroup.
            result.Add(creator.StatisticGroup);
            return result;
        }

        /// <summary>
        /// Get the JSON Property for a specific property. If no JSON Property, defaults to the property name
        /// </summary>
        /// <param name="prop">Property Info</param>
        /// <param name="attrs">Collection of custom attributes</param>
        /// <returns>The Property</returns>
        private string GetJsonPropertyKey(PropertyInfo prop, IEnumerable<Attribute> attrs)
        {
            string key = string.Empty;

            // A null attribute sequence is treated as empty, so the result then falls back to the
            // property name.
            foreach (var attr in attrs ?? Enumerable.Empty<Attribute>())
            {
                // The first JsonPropertyAttribute found wins; later ones are not read.
                if(attr as Newtonsoft.Json.JsonPropertyAttribute != null)
                {
                    key = (attr as Newtonsoft.Json.JsonPropertyAttribute).PropertyName;
                    break;
                }
            }

            // Covers both no attribute and an attribute whose PropertyName is null or empty.
            if (string.IsNullOrEmpty(key))
                key = prop.Name;

            return key;
        }

        /// <summary>
        /// Retrieve Subscriber Implementation from the Monitors' folder
        /// </summary>
        /// <returns>Returns all subscriber implementation</returns>
        public List<Type> GetSubscriberImpls()
        {
            var implementations = new List<Type>();

            foreach (var assembly in GetAssembliesToInspect() ?? Enumerable.Empty<Assembly>())
            {
                try
                {
                    // GetTypes throws when a type in the assembly cannot be loaded; the catch
                    // below then logs and skips the whole assembly rather than its loadable types.
                    var types = assembly.GetTypes();
                    foreach (var exportedType in types)
                    {
                        // Only classes qualify; abstract classes are not excluded.
                        if (exportedType.IsClass)
                        {
                            var typeOfInterest = typeof(IObserverModel<>);
                            // The open generic definition is not assignable from a concrete class,
                            // so matching classes are found by the second test, which compares
                            // each generic interface's definition with IObserverModel<>.
                            if (typeOfInterest.IsAssignableFrom(exportedType)
                             || exportedType.GetInterfaces().Any(i =>
                                     i.IsGenericType &&
                                     i.GetGenericTypeDefinition() == typeOfInterest))
                                implementations.Add(exportedType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Failed filtering monitor file. Cause: " + ex.Message);
                }
            }
            return implementations;
        }

        /// <summary>
        /// Retrieve Monitors Implementations
        /// </summary>
        /// <returns>List of all monitors implementation</returns>
        private List<Type> GetServiceMonitorImpls()
        {
            var implementations = new List<Type>();
            var assemblies = GetAssembliesToInspect();

            foreach (var assembly in assemblies ?? Enumerable.Empty<Assembly>())
            {
                try
                {
                    var types = assembly.GetTypes();
                    foreach (var exportedType in types)
                    {
                        // Which types count as monitors is decided entirely by IsTypeOfInterest.
                        if (IsTypeOfInterest(exportedType))
                            implementations.Add(exportedType);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Warn("Failed filtering monitor file. Cause: " + ex.Message);
                }
            }

            // The list is created above, so the count message is the one logged, showing zero when
            // nothing matched.
            if (implementations != null)
                LOG.Info("Total of [" + implementations.Count() + "] monitor implementations were found");
            else
                LOG.Info("No monitor implementations were found");
            return implementations;
        }

        /// <summary> Get the assemblies to inspect </summary>
        /// <returns>List of the assemblies</returns>
        private List<Assembly> GetAssembliesToInspect()
        {
            // The monitor folder is the only assembly source used here and may return null, which
            // callers coalesce to an empty sequence.
            return LoadFromMonitorFolder();
        }

        /// <summary> Obsolete </summary>
        private List<Assembly> LoadMonitorsFromVisualStudioDebug()
        {
            var assemblies = new List<Assembly>();
            try
            {
                //Obtains the mock-monitors path once the code is always change during development
                DirectoryInfo parentDir = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory;
                // Walks up from the executing assembly's folder until it reaches a directory
                // holding build.xml, or runs out of parents.
                while (parentDir != null && !new List<FileInfo>(parentDir.GetFiles()).Exists(f => f.Name == "build.xml"))
                {
                    parentDir = parentDir.Parent;
                }

                if (parentDir == null)
                {
                    LOG.Warn("Root folder not found, loading from the default monitors folder instead.");
                    // Without that root the default monitor folder is used instead.
                    return LoadFromMonitorFolder();
                }


                // Every folder with the monitors implementation folder name under the root is
                // found, at any depth.
                var monitorsFolders = Directory.GetDirectories(parentDir.FullName, TouchpointAnalyticsClientConstants.MONITORS_IMPL_FOLDER, SearchOption.AllDirectories);

                //foreach monitor implementation folder
                foreach (var foundMonitorImplementation in monitorsFolders)
                {
                    LOG.Info("Loading available monitors from [" + foundMonitorImplementation + "] folder - DEBUG only.");
                    // Work continues from the parent of each found folder, whose subfolders are
                    // searched for the bin folder.
                    DirectoryInfo rootFolder = new DirectoryInfo(new DirectoryInfo(foundMonitorImplementation).Parent.FullName);

                    foreach (var dir in rootFolder.GetDirectories())
                        if (Convert.ToString(dir).ToLower().Equals(TouchpointAnalyticsClientConstants.BIN_FOLDER))
                        {
                            var releaseFolder = Path.Combine(dir.FullName, TouchpointAnalyticsClientConstants.RELEASE_FOLDER);
                            if (string.IsNullOrEmpty(releaseFolder)) break;
                            assemblies.AddRange(RetrieveComponents(releaseFolder));
                            // Only the first matching bin folder under each parent is loaded.
                            break;
                        }

                }
            }
            catch (Exception ex)
            {
                // Any failure returns the assemblies gathered so far rather than throwing.
                LOG.Warn("Unable to Load Monitors From Visual Studio Debug : " + ex.Message);
            }
            return assemblies;
        }

        /// <summary> Load Monitors from default Monitors folder </summary>
        private List<Assembly> LoadFromMonitorFolder()
        {
            // Stays null when no provider path is set, which callers turn into an empty sequence.
            List<Assembly> assemblies = null;
            var providerPath = GetProviderDirPath();
            if (!string.IsNullOrEmpty(providerPath))
            {
                LOG.Info("Loading available monitors from [" + providerPath + "] folder.");
                assemblies = RetrieveComponents(providerPath);
            }
            return assemblies;
        }

        /// <summary> Get all dlls from a specific folder </summary>
        private List<Assembly> RetrieveComponents(string basePathToLook)
        {
            // A missing folder gives an empty list, not null.
            if (!Directory.Exists(basePathToLook))
            {
                LOG.Info("No monitors components were found");
                return new List<Assembly>();
            }

            var assemblies = new List<Assembly>();
            try
            {
                // Only the top level of the folder is searched, for files ending in the monitors
                // extension.
                var monitorFiles = Directory.GetFiles(basePathToLook, "*" + TouchpointAnalyticsClientConstants.MONITORS_IMPL_EXTENSION);
                foreach (var mf in monitorFiles)
                {
                    // Each file has its own try so one file that fails to load does not stop the
                    // rest.
                    try
                    {
                        assemblies.Add(Assembly.LoadFile(mf));
                    }
                    catch (Exception ex)
                    {
                        LOG.Warn("Failed to load file " + mf + " from " + basePathToLook + ". Cause " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when listing the folder itself fails; whatever was loaded before is
                // still returned.
                LOG.Warn("Failed to load monitor files from " + basePathToLook + ". Cause: " + ex.Message);
            }
            return assemblies;
        }
    }
}
