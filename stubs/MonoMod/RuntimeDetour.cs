// Stand-in for MonoMod.RuntimeDetour and MonoMod.Utils, written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour
{
    // Keeps the target and the replacement; nothing is patched and nothing runs.
    public class Hook : IDisposable
    {
        // Hooks that are alive (not disposed), for a harness to inspect.
        public static readonly List<Hook> Active = new List<Hook>();

        public Hook(MethodBase source, MethodInfo target, object targetObj)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            Target = target ?? throw new ArgumentNullException(nameof(target));
            TargetObject = targetObj;
            Active.Add(this);
        }

        public Hook(MethodBase source, MethodInfo target) : this(source, target, null) { }

        public Hook(MethodBase source, Delegate to) : this(source, to?.Method ?? throw new ArgumentNullException(nameof(to)), to.Target)
        {
            Delegate = to;
        }

        public MethodBase Source { get; }
        public MethodInfo Target { get; }
        public object TargetObject { get; }
        public Delegate Delegate { get; }
        public bool IsApplied { get; private set; } = true;

        public void Dispose()
        {
            IsApplied = false;
            Active.Remove(this);
        }
    }

    // Keeps the method and the manipulator; the manipulator is never run on stand-in IL.
    public class ILHook : IDisposable
    {
        public static readonly List<ILHook> Active = new List<ILHook>();

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            Manipulator = manipulator ?? throw new ArgumentNullException(nameof(manipulator));
            Active.Add(this);
        }

        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }
        public bool IsApplied { get; private set; } = true;

        public void Dispose()
        {
            IsApplied = false;
            Active.Remove(this);
        }
    }
}

namespace MonoMod.Utils
{
    // The plugin only imports this namespace.
    public static class Extensions
    {
    }
}
