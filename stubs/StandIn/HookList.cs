// Stand-in for MonoMod's generated hook events (On.*), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace StandIn
{
    // Keeps the handlers of one On.* event and runs them around the stand-in's plain body:
    // the handler added last is the outermost, as with MonoMod.
    public sealed class HookList<TOrig> where TOrig : Delegate
    {
        private readonly List<Delegate> hooks = new List<Delegate>();

        public void Add(Delegate hook) { if (hook != null) hooks.Add(hook); }

        public void Remove(Delegate hook) { int i = hooks.LastIndexOf(hook); if (i >= 0) hooks.RemoveAt(i); }

        public int Count => hooks.Count;

        public TOrig Wrap(TOrig body)
        {
            TOrig chain = body;
            foreach (Delegate hook in hooks.ToArray()) chain = Link(hook, chain);
            return chain;
        }

        private static TOrig Link(Delegate hook, TOrig next)
        {
            ParameterExpression[] parameters = typeof(TOrig).GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Invoke(Expression.Constant(hook),
                new Expression[] { Expression.Constant(next) }.Concat(parameters));
            return Expression.Lambda<TOrig>(call, parameters).Compile();
        }
    }
}
