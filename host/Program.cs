// The start: does Unity's part for the program (paths, command line, runtime-initialize methods,
// the scene's objects, the player loop) and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BelvoTo.ModelImportExport;
using BelvoTo.InternalBackend;
using BelvoTo.InternalBackend.Analytics;
using BelvoTo.Secrets;
using GLTFast.Loading;
using BelvoTo.UnityHook;
using MessageSystem.Util;
using UnityEngine;
using UnityEngine.StandIn;

namespace Host
{
    public static class Program
    {
        /// <summary>The backend's base URL (--backend), for the scene's settings.</summary>
        public static string BackendUrl;
        /// <summary>The user the host types into the login panel (--user, --password, --workspace).</summary>
        public static string User, Password, Workspace;
        /// <summary>The request-signing secret the build would carry (--hmac-key).</summary>
        public static string HmacKey;

        static volatile bool _interrupted;

        // Arguments: --frames N (default: until Application.Quit or Ctrl+C), --backend URL, --data DIR
        // (default host/run), --hmac-key KEY (the request-signing secret the build would carry),
        // --user NAME --password PW [--workspace ID] (typed into the login panel); the rest is the
        // program's command line.
        public static int Main(string[] args)
        {
            int frames = -1;
            string data = "host/run";
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--backend": BackendUrl = args[++i]; break;
                    case "--data": data = args[++i]; break;
                    case "--hmac-key": HmacKey = args[++i]; break;
                    case "--user": User = args[++i]; break;
                    case "--password": Password = args[++i]; break;
                    case "--workspace": Workspace = args[++i]; break;
                    default: rest.Add(args[i]); break;
                }
            }
            string Dir(string name) => Directory.CreateDirectory(Path.Combine(Path.GetFullPath(data), name)).FullName;
            Engine.SetPaths(Dir("Data"), Dir("PersistentData"), Dir("StreamingAssets"), Dir("Cache"));
            Engine.SetCommandLine(rest.ToArray());
            Engine.RealTime = true;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; _interrupted = true; };

            var app = Assembly.Load("App");
            // The parts were Unity assemblies named after their namespaces (BelvoTo.ContentSystem, ...); here they are
            // one, so a type saved under a part's name (legacy binary drawings) is looked up in App.
            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                app.GetTypes().Any(t => t.Namespace == new AssemblyName(e.Name).Name) ? app : null;
            LoadScene();
            for (int n = 0; n != frames && !Engine.QuitRequested; n++)
            {
                if (_interrupted) Application.Quit();
                Engine.Frame();
            }
            if (!Engine.QuitRequested) Application.Quit();
            return 0;
        }

        /// <summary>
        /// Unity's load of the first scene: the runtime-initialize methods, then the scene's objects.
        /// </summary>
        public static void LoadScene()
        {
            if (HmacKey != null)
            {
                var secret = ScriptableObject.CreateInstance<SecretHolder>();
                secret.Value = HmacKey;
                Engine.RegisterResource("Secrets/HmacKey", secret);
            }
            Engine.RunRuntimeInitializeMethods(Assembly.Load("App"));
            Engine.Layers[8] = "Drawing"; // the project's layer for strokes (DrawingCollection.DrawingLayerName)
            // The scene's system object: the coroutine host and the message bus's dispatcher.
            new GameObject("System", typeof(UnitySystem), typeof(MessageManagerProcessor));
            // The scene's model importer and exporter (glTFast) with its shaders.
            var models = new GameObject("ModelImportExport", typeof(TimeBudgetPerFrameDeferAgent));
            var gltf = models.AddComponent<GLTFastImportExport>();
            SetField(gltf, "_litShader", Shader.Find("Universal Render Pipeline/Lit"));
            SetField(gltf, "_unlitShader", Shader.Find("Universal Render Pipeline/Unlit"));
            SetField(gltf, "_litVariantCollection", new ShaderVariantCollection());
            var modelSingleton = models.AddComponent<ModelImportExportSingleton>();
            SetField(modelSingleton, "_importer", gltf);
            SetField(modelSingleton, "_exporter", gltf);
            // The UI systems first: the scene's components ask for stylesheets and popups as they wake.
            UiScene.Create();
            Scene.Build(BackendUrl ?? "http://127.0.0.1:5080", Scene.Platform, User, Password, Workspace);
            // The backend client's scene objects; with --backend, analytics and tips go to that server.
            var backend = new GameObject("Backend", typeof(SXRHTTP), typeof(BackendEnvironmentSetup));
            if (BackendUrl != null)
            {
                typeof(BackendEnvironmentSetup).GetField("_storageUrlOverride", BindingFlags.NonPublic | BindingFlags.Instance)
                    .SetValue(backend.GetComponent<BackendEnvironmentSetup>(), BackendUrl);
                BackendConnection.TipsAndTricksBaseEndpoint = BackendUrl.TrimEnd('/') + "/tips";
                backend.AddComponent<BelvoTo.InternalBackend.Analytics.AnalyticsManager>();
            }
        }

        /// <summary>Sets a serialized field as the scene would.</summary>
        static void SetField(object target, string name, object value) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
    }
}
