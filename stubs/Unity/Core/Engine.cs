// Plain stand-in for the Unity engine, written from this project's callers.
using System;

namespace UnityEngine
{
    // The host drives the engine: Boot once, then Frame (one frame) or Run (many).
    public static class Engine
    {
        public static float FrameTime = 1f / 30f;

        public static void Boot()
        {
            Scene.Reset();
            Input.Reset();
            Time.s_time = Time.s_unscaledTime = Time.s_fixedTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
        }

        public static void Frame()
        {
            // Each frame advances time by the fixed FrameTime, where Unity uses the real time
            // between frames.
            Time.s_deltaTime = FrameTime;
            Time.s_time += FrameTime * Time.timeScale;
            Time.s_unscaledTime += FrameTime;
            Time.frameCount++;
            Input.BeginFrame();

            var list = Scene.LiveBehaviours();
            foreach (var b in list)
                if (b.u_live && !b.u_started && !b.u_destroyed) { b.u_started = true; Scene.Call(b, "Start"); }

            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                try { Scene.Message(list, "FixedUpdate"); Physics.Step(Time.fixedDeltaTime); }
                finally { Time.s_inFixed = false; }
            }

            Scene.Message(list, "Update");
            Scene.RunInvokesAndCoroutines(list);
            Scene.Message(list, "LateUpdate");
            IMGUI.Run(() => Scene.Message(list, "OnGUI"));
            Scene.ProcessDestroys();
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Ceiling(seconds / FrameTime - 1e-4); n > 0; n--) Frame();
        }
    }
}
