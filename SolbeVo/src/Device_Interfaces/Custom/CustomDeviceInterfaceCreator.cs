using SolbeVo.Device_Interfaces;
using System;
using System.IO;
using System.Reflection;
using SolbeVo.Device_Discovery;

namespace SolbeVo.Device_Interfaces.Custom
{
    /// <summary>
    /// Dynamically loads interfaces from custom DLL files provided by plugin manufactures.
    /// </summary>
    public static class CustomDeviceInterfaceCreator
    {
        /// <summary>
        /// Custom dynamic DLL loader for management device interface.
        /// </summary>
        /// <param name="activeDevice">Target device.</param>
        /// <param name="customDllName">Name of the custom DLL without preceeding path.</param>
        /// <returns>Allocated management interface on success otherwise null.</returns>
        public static BaseManagementInterface CreateManagementInterface(IActiveDevice activeDevice, string customDllName)
        {
            // Returns null when the library cannot be loaded, exports no type assignable to
            // BaseManagementInterface, or that type cannot be built with the device argument.
            return CreateDeviceInterface<BaseManagementInterface>(activeDevice, customDllName);
        }

        /// <summary>
        /// Custom dynamic DLL loader for data device interface.
        /// </summary>
        /// <param name="activeDevice">Target device.</param>
        /// <param name="customDllName">Name of the custom DLL without preceeding path.</param>
        /// <returns>Allocated data interface on success otherwise null.</returns>
        public static BaseDataInterface CreateDataInterface(IActiveDevice activeDevice, string customDllName)
        {
            return CreateDeviceInterface<BaseDataInterface>(activeDevice, customDllName);
        }

        /// <summary>
        /// Custom dynamic DLL loader for configuration device interface.
        /// </summary>
        /// <param name="activeDevice">Target device.</param>
        /// <param name="customDllName">Name of the custom DLL without preceeding path.</param>
        /// <returns>Allocated configuration interface on success otherwise null.</returns>
        public static BaseConfigurationInterface CreateConfigurationInterface(IActiveDevice activeDevice, string customDllName)
        {
            return CreateDeviceInterface<BaseConfigurationInterface>(activeDevice, customDllName);
        }

        /// <summary>
        /// Custom dynamic DLL loader for firmware device interface.
        /// </summary>
        /// <param name="activeDevice">Target device.</param>
        /// <param name="customDllName">Name of the custom DLL without preceeding path.</param>
        /// <returns>Allocated firmware interface on success otherwise null.</returns>
        public static BaseFirmwareInterface CreateFirmwareInterface(IActiveDevice activeDevice, string customDllName)
        {
            return CreateDeviceInterface<BaseFirmwareInterface>(activeDevice, customDllName);
        }

        /// <summary>
        /// Custom dynamic DLL loader for generic device interface.
        /// </summary>
        /// <typeparam name="T">Type of desired device interface.</typeparam>
        /// <param name="activeDevice">Target device.</param>
        /// <param name="customDllName">Name of the custom DLL without preceeding path.</param>
        /// <returns>Allocated device interface on success otherwise null.</returns>
        private static T CreateDeviceInterface<T>(IActiveDevice activeDevice, string customDllName)
        {
            // Stays default(T), which is null for the interface base classes, unless a matching
            // exported type is found and constructed.
            T result = default(T);
            try
            {
                // Attempt to load the DLL and get it's exported class type.
                Assembly assembly = Assembly.LoadFrom(Path.Combine(System.Windows.Forms.Application.StartupPath, customDllName));
                if (assembly != null)
                {
                    foreach (Type type in assembly.GetExportedTypes())
                    {
                        // Only the first exported type assignable to T is used. If a library
                        // exports several matching types, the order GetExportedTypes returns
                        // decides which one is built.
                        if (typeof(T).IsAssignableFrom(type))
                        {
                            // The plugin type must have a public constructor taking the device as
                            // its only argument. Otherwise CreateInstance throws, and the catch
                            // below turns that into a null result.
                            result = (T)Activator.CreateInstance(type, activeDevice);
                            break;
                        }
                    }
                }
            }
            catch
            {
                // DO NOT UPDATE LAST ERROR HERE.
                result = default(T);
            }
            // Load, reflection and constructor failures all end here as a null result with no
            // exception raised.
            return result;
        }
    }
}
