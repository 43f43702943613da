/*
 * Finds, creates and drives plugins. Two separate passes read DLLs in the plugins folder. The
 * static LoadDIOverrides runs against the service collection and calls the registration methods it
 * finds. Start, on its first call or after Stop, loads IBelroriaPlugin types, creates instances
 * through the service provider and then calls each instance's Start. The other lifecycle methods
 * each return a thread-pool task that calls the matching method on every instance in turn, logging
 * and skipping any exception so one failing plugin does not stop the rest. LoadPluginTypeExplicit
 * adds a type and its instance outside the folder scan.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Models;

namespace BELRORIA.Fit.Core.Services
{
    // BELRORIA IPluginManager implementation
    // Used to initialize and control plugins on a global level
    public class PluginManager : IPluginManager, IPluginHooks
    {
        /// <summary>
        /// Loads IBelroriaPlugin types from DLLs in the plugins folder or from explicit
        /// registration. It creates at most one instance per type and passes lifecycle events to
        /// every instance.
        /// </summary>
        private ILogger _logger;
      
        // plugin types found in the loaded DLLs or registered explicitly
        private List<Type> _pluginTypes = new List<Type>();

        /// <summary>
        /// Created instances, at most one per type; every lifecycle method iterates this list, and
        /// Stop does not clear it.
        /// </summary>
        private List<IBelroriaPlugin> _pluginInstances = new List<IBelroriaPlugin>();
        private IServiceProvider _serviceProvider;
        private IPathProvider _pathProvider;
        /// <summary>
        /// Set once Init has run, even when it fails or finds no folder, and reset by Stop so the
        /// next Start runs Init again.
        /// </summary>
        private bool _started = false;

        public PluginManager(ILogger<PluginManager> logger, IServiceProvider serviceProvider, IPathProvider pathProvider)
        {
            _logger = logger;
            _serviceProvider = serviceProvider;
            _pathProvider = pathProvider;
        }

        /// <summary>
        /// Collects plugin types only; instances are created later in Init. A DLL that fails to
        /// load or enumerate its types is logged and skipped, and the scan continues with the next
        /// file.
        /// </summary>
        private void LoadPluginsFromPath(string path)
        {
            _logger.LogInformation($"Loading plugins from {path}");
            foreach (string file in Directory.GetFiles(path, "*.dll"))
            {
                try
                {
                    // Any type assignable to IBelroriaPlugin matches, including abstract ones,
                    // which then fail in Init's creation step and are logged there.
                    List<Type> pluginTypes = Assembly.LoadFrom(file).GetTypes().Where(x => typeof(IBelroriaPlugin).IsAssignableFrom(x)).ToList();
                    if (pluginTypes.Count < 1)
                    {
                        // A DLL without plugin types is not treated as an error, because it may
                        // only carry service registrations read by LoadDIOverrides.
                        _logger.LogWarning($"Plugin {file} doesn't implement IBelroriaPlugin, it may be a DI override plugin");
                        continue;
                    }

                    // just to make sure we don't try to load the same type twice
                    pluginTypes.RemoveAll(x => _pluginTypes.Contains(x));

                    _pluginTypes.AddRange(pluginTypes);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Exception trying to load plugins from {file}");
                }
            }
        }

        /// <summary>
        /// Runs once per start cycle: locates the plugins folder, loads types, then creates one
        /// instance for each type that has none yet. Types added earlier through
        /// LoadPluginTypeExplicit are in _pluginTypes too, and their existing instances are
        /// skipped.
        /// </summary>
        private void Init()
        {
            try
            {
                string pluginsPath = _pathProvider.GetPluginsPath();
                // A missing folder returns early, so only explicitly registered plugins with
                // existing instances take part.
                if (!Directory.Exists(pluginsPath))
                {
                    _logger.LogInformation("Plugins directory doesn't exist.  Not loading plugins.");
                    return;
                }

                _logger.LogInformation("Loading plugins...");
                LoadPluginsFromPath(pluginsPath);

                _logger.LogInformation("Initializing plugins...");
                foreach (Type pluginType in _pluginTypes)
                {
                    // check for duplicate instance of same plugin
                    if (_pluginInstances.Any(x => x.GetType() == pluginType))
                    {
                        _logger.LogInformation($"Plugin type {pluginType.Name} already has an instance created");
                        continue;
                    }

                    // create instance of plugin type, in DI context so services will be injected
                    try
                    {
                        // ActivatorUtilities fills constructor parameters from the service
                        // provider, so a plugin may request any registered service; a parameter
                        // that cannot be resolved throws and is caught below.
                        IBelroriaPlugin plugin = ActivatorUtilities.CreateInstance(_serviceProvider, pluginType) as IBelroriaPlugin;
            
                        if (plugin == null)
                        {
                            _logger.LogError($"Unable to create instance of plugin {pluginType.Name}");
                            continue;
                        }

                        _logger.LogInformation($"Created instance of plugin {pluginType.Name}");
                        _pluginInstances.Add(plugin);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception trying to create instance of plugin type {pluginType.Name}, it will not be used.");
                    }
                }
            }
            finally
            {
                // In finally so that a failure during the scan still marks Init as done, and Start
                // does not retry it until Stop is called.
                _started = true;
            }
        }

        /// <summary>
        /// Registers a plugin type built into the host and creates its instance at once, whether or
        /// not Start has run. If called before Start, Init later finds the instance and does not
        /// create a second one.
        /// </summary>
        public void LoadPluginTypeExplicit<T>() where T : IBelroriaPlugin
        {
            _logger.LogInformation($"Loading explicit plugin type {typeof(T).Name}...");

            if (!_pluginTypes.Contains(typeof(T)))
            {
                _pluginTypes.Add(typeof(T));
            }
            else
            {
                _logger.LogWarning($"Plugin type of {typeof(T).Name} was already loaded");
            }
            
            // This check is separate from the type check, so a type already listed whose creation
            // failed earlier gets another attempt here.
            if (_pluginInstances.Any(x => x.GetType() == typeof(T)))
            {
                _logger.LogInformation($"Plugin type {typeof(T).Name} already has an instance created");
                return;
            }

            // create instance of plugin type, in DI context so services will be injected
            try
            {
                IBelroriaPlugin plugin = ActivatorUtilities.CreateInstance(_serviceProvider, typeof(T)) as IBelroriaPlugin;

                if (plugin == null)
                {
                    _logger.LogError($"Unable to create instance of plugin {typeof(T).Name}");
                    return;
                }

                _logger.LogInformation($"Created instance of plugin {typeof(T).Name}");
                _pluginInstances.Add(plugin);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Exception trying to create instance of plugin type {typeof(T).Name}, it will not be used.");
            }
        }

        /// <summary>
        /// Returns without waiting for plugins; the task completes once every plugin's UserLogin
        /// has returned or thrown.
        /// </summary>
        public Task UserLogin(UserAuth userAuth)
        {
            return Task.Run(() =>
            {
                foreach(IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.UserLogin(userAuth);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        /// <summary>
        /// The .NET DI container currently only allows for one implementation of an interface to exist.  This method can be called
        /// at startup to provide an opportunity for plugins to replace services used by BELRORIA, controlling the behavior of BELRORIA.
        /// 
        /// Example would be a plugin would could register a new API service that deals with the actual leveling API properly.
        /// This could redirect any API calls to your custom API.
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        public static void LoadDIOverrides(ILogger logger, IServiceCollection services, string path)
        {
            // The outer catch covers folder listing errors, while the per-file and per-method
            // catches below let the remaining DLLs and methods continue.
            try
            {
                logger.LogInformation($"Loading plugins from {path} to check for DI overrides");
                if (!Directory.Exists(path))
                {
                    logger.LogInformation($"Plugins path {path} does not exist.  Plugins won't be loaded");
                    return;
                }

                foreach (string file in Directory.GetFiles(path, "*.dll"))
                {
                    try
                    {
                        // Every type in the DLL is searched, and it need not implement
                        // IBelroriaPlugin. Only a public static
                        // RegisterBELRORIADependencies(ILogger, IServiceCollection) qualifies, and
                        // a DLL may contain several, each of which is invoked.
                        List<MethodInfo> registerDependencies = Assembly.LoadFrom(file).GetTypes().Select(x => x.GetMethod("RegisterBELRORIADependencies", 
                            BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ILogger), typeof(IServiceCollection) }, null))
                            .Where(x => x != null).ToList();

                        if (registerDependencies.Count < 1)
                        {
                            logger.LogInformation($"Plugin {file} doesn't have any dependencies to register");
                            continue;
                        }

                        logger.LogInformation($"Registering dependencies for {file}");
                        foreach (MethodInfo method in registerDependencies)
                        {
                            try
                            {
                                logger.LogInformation($"Registering dependencies for type {method.DeclaringType.Name} in {file}");
                                // Invoked with a null target because the method is static;
                                // exceptions it throws arrive wrapped by reflection and are logged
                                // for that method alone.
                                method.Invoke(null, new object[] { logger, services });
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, $"Exception trying to register dependencies for type {method.DeclaringType.Name} in {file}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"Exception trying to load plugins from {file}");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception trying to find plugin DLLs");
            }
        }

        /// <summary>
        /// Same fan-out as UserLogin, calling UserLogout on every instance.
        /// </summary>
        public Task UserLogout()
        {
            return Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.UserLogout();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        /// <summary>
        /// The task completes after every plugin's AfterWorkoutStart call, and those calls run off
        /// the caller's thread.
        /// </summary>
        public Task AfterWorkoutStart(Workout workout)
        {
            return Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.AfterWorkoutStart(workout);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        /// <summary>
        /// Callers that need plugins to finish their work before the workout ends must await the
        /// returned task.
        /// </summary>
        public Task BeforeWorkoutEnd(Workout workout)
        {
            return Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.BeforeWorkoutEnd(workout);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        /// <summary>
        /// Init runs synchronously on the caller's thread, so folder scanning and plugin
        /// construction finish before this method returns; only the plugins' Start calls run on the
        /// returned task.
        /// </summary>
        public Task Start()
        {
            if (!_started)
            {
                Init();
            }

            return Task.Run(() => 
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.Start();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        public Task Stop()
        {
            // Stop calls run on this task, and the method returns without waiting for them.
            var task = Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.Stop();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });

            // force re-init next start
            _started = false;

            // Awaiting this task before the next Start keeps plugin Stop and Start calls from
            // overlapping, since _started is already reset.
            return task;
        }

        /// <summary>
        /// Calls VREnd on every instance, logging and skipping a plugin that throws.
        /// </summary>
        public Task VREnd()
        {
            return Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.VREnd();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }

        /// <summary>
        /// systemType is passed unchanged to each plugin's VRStart.
        /// </summary>
        public Task VRStart(VRSystemType systemType)
        {
            return Task.Run(() =>
            {
                foreach (IBelroriaPlugin plugin in _pluginInstances)
                {
                    try
                    {
                        plugin.VRStart(systemType);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Exception invoking AfterWorkoutStart on {plugin.GetType().Name}");
                    }
                }
            });
        }
    }
}
