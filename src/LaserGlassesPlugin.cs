/*
 * Hooks a BepInEx plugin's Unity lifecycle into a shared laser-glasses service. Awake initializes
 * the service once with this plugin's config and logger, and every frame's Update and OnGUI are
 * forwarded to it; the other stages only log.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace VelleVo;

[BepInPlugin("velneto.laserglasses", "Laser Glasses: Risky Vision", "0.7.29")]
[BepInDependency("evaisa.lethallib", BepInDependency.DependencyFlags.HardDependency)]
public sealed class LaserGlassesPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Builds the shared log prefix; the module version id, printed as 32 hex digits without
    /// dashes, distinguishes loaded builds of the assembly holding the controller.
    /// </summary>
    private string Lifecycle(string stage) { return "Laser plugin "+stage+" id="+GetInstanceID()+" frame="+Time.frameCount+" scene="+SceneManager.GetActiveScene().name+" assemblyMVID="+typeof(LaserRuntimeController).Module.ModuleVersionId.ToString("N"); }
    private void Awake()
    {
        LaserRuntimeController.InitializeOnce(Config, Logger);
        Logger.LogInfo(Lifecycle("Awake")+"; managed gameplay service initialized.");
    }

    private void OnEnable()
    {
        Logger.LogInfo(Lifecycle("OnEnable"));
    }

    private void Start()
    {
        Logger.LogInfo(Lifecycle("Start"));
    }

    private void Update()
    {
        LaserRuntimeController.InstanceTick(null);
    }

    private void OnGUI()
    {
        LaserRuntimeController.InstanceGUI();
    }

    private void OnDisable()
    {
        Logger.LogWarning(Lifecycle("OnDisable"));
    }

    private void OnDestroy()
    {
        // Only logs; the shared service is never stopped here, so it remains available after this
        // component is destroyed.
        Logger.LogWarning(Lifecycle("OnDestroy")+"; managed service retained for item callbacks.");
    }
}
