// The start: does Unity's part for the program (paths, command line, runtime-initialize methods,
// the scene's objects, the player loop) and no more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BelvoTo.Secrets;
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

        static volatile bool _interrupted;

        // Arguments: --frames N (default: until Application.Quit or Ctrl+C), --backend URL, --data DIR
        // (default host/run), --hmac-key KEY (the request-signing secret the build would carry);
        // the rest is the program's command line.
        public static int Main(string[] args)
        {
            int frames = -1;
            string data = "host/run";
            string hmacKey = null;
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--frames": frames = int.Parse(args[++i]); break;
                    case "--backend": BackendUrl = args[++i]; break;
                    case "--data": data = args[++i]; break;
                    case "--hmac-key": hmacKey = args[++i]; break;
                    default: rest.Add(args[i]); break;
                }
            }
            string Dir(string name) => Directory.CreateDirectory(Path.Combine(Path.GetFullPath(data), name)).FullName;
            Engine.SetPaths(Dir("Data"), Dir("PersistentData"), Dir("StreamingAssets"), Dir("Cache"));
            Engine.SetCommandLine(rest.ToArray());
            Engine.RealTime = true;
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; _interrupted = true; };

            if (hmacKey != null)
            {
                var secret = ScriptableObject.CreateInstance<SecretHolder>();
                secret.Value = hmacKey;
                Engine.RegisterResource("Secrets/HmacKey", secret);
            }

            Engine.RunRuntimeInitializeMethods(Assembly.Load("App"));
            // The scene's system object: the coroutine host and the message bus's dispatcher.
            new GameObject("System", typeof(UnitySystem), typeof(MessageManagerProcessor));
            UiScene.Create();
            for (int n = 0; n != frames && !Engine.QuitRequested; n++)
            {
                if (_interrupted) Application.Quit();
                Engine.Frame();
            }
            if (!Engine.QuitRequested) Application.Quit();
            return 0;
        }
    }
}
