/*
 * Reports the app identifier, app version and platform from CoreServiceManager, and the SDK
 * version from this assembly's version, with Platform formatted like "unity.WindowsPlayer".
 */
using System.Reflection;
using BELRORIA.Fit.Core.Interfaces;
using UnityEngine;
using BELRORIA.Fit.Unity.Interfaces;

namespace BELRORIA.Fit.Unity;

public class UnityVersionProvider : IPlatformVersionProvider
{
    public string AppIdentifier => CoreServiceManager.appIdentifier;
    public string AppVersion => CoreServiceManager.appVersion;
    public string SdkVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    public string Platform => $"unity.{CoreServiceManager.runtimePlatform}";
}
