// The start: what Unity's player did for Graphite, and no more. It runs the game assembly's start-up
// methods, builds the scene Unity held (it is not written as a file), and runs frames until Application.Quit.
using System;
using System.Collections.Generic;
using System.Reflection;
using Graphite.Game;
using Graphite.Rendering;
using Graphite.UI;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Graphite.Player
{
    public static class Boot
    {
        // The scene's own surfaces, which the maps and showcases look up by name: blank placeholders.
        static readonly List<Material> SceneMaterials = new List<Material>();

        /// <summary>Starts the game as the player does: BeforeSceneLoad, the scene, AfterSceneLoad.</summary>
        public static void Start()
        {
            Application.cloudProjectId = "graphite-local";
            // the project's render pipeline holds the pencil pass in its renderer
            var urp = (UniversalRenderPipelineAsset)GraphicsSettings.defaultRenderPipeline;
            urp.rendererDataList[0].rendererFeatures.Add(new SketchRendererFeature { name = "Sketch" });

            if (SceneMaterials.Count == 0)
                foreach (var n in new[] { "Paper", "Light", "Concrete", "Mid", "Dark", "Ground", "Wood", "Metal", "Foliage", "Ink" })
                    SceneMaterials.Add(new Material(GraphiteAssets.I.enemyPaper) { name = "Level_" + n });

            RunStartupMethods(RuntimeInitializeLoadType.BeforeSceneLoad);
            EngineLoop.SceneBuilder = BuildScene;
            BuildScene(0);
            RunStartupMethods(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>The scene: the sun, the player rig, the director (with the chat box). Built again on every load.</summary>
        public static void BuildScene(int index)
        {
            var sun = new GameObject("Sun");
            var light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            sun.AddComponent<AmbientSetup>();

            var start = MapLibrary.Get(0);
            PlayerFactory.Build(start.playerStart, start.playerYaw);

            // the Yard's own level is not written: its room is a bare floor over the map-0 bounds (GameDirector hides it elsewhere)
            var floor = new GameObject("Level").AddComponent<BoxCollider>();
            floor.size = new Vector3(84f, 1f, 84f);
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.gameObject.AddComponent<Unity.AI.Navigation.NavMeshSurface>();

            var director = new GameObject("Game");
            director.AddComponent<GameDirector>();
            director.AddComponent<ChatBox>();
        }

        static void RunStartupMethods(RuntimeInitializeLoadType when)
        {
            foreach (var type in typeof(GameDirector).Assembly.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (a == null || a.loadType != when) continue;
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            Boot.Start();
            EngineLoop.Run();
            return 0;
        }
    }
}
