// Stand-in for the game's RoR2 assembly (console commands), written from this plugin's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        ExecuteOnServer = 1,
        SenderMustBeServer = 2
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public string this[int i] => userArgs[i];

        public int Count => userArgs?.Count ?? 0;

        public void CheckArgumentCount(int count)
        {
            if (Count < count) throw new ConCommandException($"{count} argument(s) required, {Count} argument(s) provided.");
        }

        public string TryGetArgString(int index) => index < Count ? userArgs[index] : null;

        public string GetArgString(int index)
        {
            string s = TryGetArgString(index);
            if (s == null) throw new ConCommandException($"Argument {index} must be a string.");
            return s;
        }

        public int? TryGetArgInt(int index) =>
            index < Count && int.TryParse(userArgs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;

        public int GetArgInt(int index) => TryGetArgInt(index) ?? throw new ConCommandException($"Argument {index} must be an integer.");
    }

    // Runs a [ConCommand] static method found by its command name in the loaded assemblies.
    public class Console : MonoBehaviour
    {
        public static Console instance { get; set; }

        public delegate void ConCommandDelegate(ConCommandArgs args);

        private class ConCommand
        {
            public ConVarFlags flags;
            public ConCommandDelegate action;
            public string helpText;
        }

        private readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only the game-mode convar is registered, so any other convar name gets the
        /// not-recognized message; the game registers all of its convars.
        /// </summary>
        private readonly Dictionary<string, RoR2.ConVar.BaseConVar> allConVars = new Dictionary<string, RoR2.ConVar.BaseConVar>(StringComparer.OrdinalIgnoreCase)
        {
            [PreGameController.GameModeConVar.instance.name] = PreGameController.GameModeConVar.instance
        };
        private readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static readonly List<string> log = new List<string>();

        private void Awake() { instance = this; }

        private void OnDestroy() { if (instance == this) instance = null; }

        private void ScanAssemblies()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly) || assembly.IsDynamic || !CanDeclareCommands(assembly)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type type in types)
                {
                    MethodInfo[] methods;
                    try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch (Exception) { continue; }
                    foreach (MethodInfo method in methods)
                    {
                        ConCommandAttribute[] attributes;
                        try { attributes = (ConCommandAttribute[])method.GetCustomAttributes(typeof(ConCommandAttribute), false); }
                        catch (Exception) { continue; }
                        if (attributes.Length == 0) continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length != 1 || parameters[0].ParameterType != typeof(ConCommandArgs)) continue;
                        foreach (ConCommandAttribute attribute in attributes)
                        {
                            if (string.IsNullOrEmpty(attribute.commandName)) continue;
                            concommandCatalog[attribute.commandName] = new ConCommand
                            {
                                flags = attribute.flags,
                                helpText = attribute.helpText,
                                action = (ConCommandDelegate)Delegate.CreateDelegate(typeof(ConCommandDelegate), method)
                            };
                        }
                    }
                }
            }
        }

        // Only this assembly and those that reference it can carry [ConCommand] methods.
        private static bool CanDeclareCommands(Assembly assembly)
        {
            Assembly game = typeof(Console).Assembly;
            if (assembly == game) return true;
            string gameName = game.GetName().Name;
            try
            {
                foreach (AssemblyName reference in assembly.GetReferencedAssemblies())
                    if (reference.Name == gameName) return true;
            }
            catch (Exception) { }
            return false;
        }

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (List<string> tokens in Lex(cmd ?? string.Empty))
            {
                if (tokens.Count == 0) continue;
                string name = tokens[0];
                tokens.RemoveAt(0);
                RunCmd(sender, name, tokens);
            }
        }

        public void RunCmd(NetworkUser sender, string concommandName, List<string> userArgs)
        {
            ScanAssemblies();
            if (!concommandCatalog.TryGetValue(concommandName, out ConCommand command))
            {
                if (allConVars.TryGetValue(concommandName, out RoR2.ConVar.BaseConVar conVar))
                {
                    if (userArgs != null && userArgs.Count > 0) conVar.SetString(userArgs[0]);
                    else Log("\"" + concommandName + "\" = \"" + conVar.GetString() + "\"");
                    return;
                }
                Log("\"" + concommandName + "\" is not a recognized ConCommand or ConVar.");
                return;
            }
            // Command flags are stored but never checked here. ExecuteOnServer commands run
            // locally and SenderMustBeServer is not enforced, whereas the game forwards or rejects
            // such commands.
            ConCommandArgs args = new ConCommandArgs { sender = sender, commandName = concommandName, userArgs = userArgs ?? new List<string>() };
            try
            {
                command.action(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Log("Command \"" + concommandName + "\" failed: " + e.InnerException.Message);
            }
            catch (ConCommandException e)
            {
                Log("Command \"" + concommandName + "\" failed: " + e.Message);
            }
        }

        private static void Log(string message)
        {
            log.Add(message);
            Debug.Log(message);
        }

        /// <summary>
        /// Saves nothing: only the hooks run, while the game writes its archived convars to its
        /// config file.
        /// </summary>
        public void SaveArchiveConVars() =>
            global::On.RoR2.Console.SaveArchiveConVars_Hooks.Wrap(self => { })(this);

        // Splits "a b; c \"d e\"" into commands of tokens; quotes group, ';' separates commands.
        private static List<List<string>> Lex(string text)
        {
            List<List<string>> commands = new List<List<string>>();
            List<string> current = new List<string>();
            StringBuilder token = new StringBuilder();
            bool inQuotes = false, hasToken = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '\\' && i + 1 < text.Length && text[i + 1] == '"') { token.Append('"'); i++; }
                    else if (c == '"') inQuotes = false;
                    else token.Append(c);
                    continue;
                }
                if (c == '"') { inQuotes = true; hasToken = true; continue; }
                if (char.IsWhiteSpace(c) || c == ';')
                {
                    if (hasToken) { current.Add(token.ToString()); token.Clear(); hasToken = false; }
                    if (c == ';') { commands.Add(current); current = new List<string>(); }
                    continue;
                }
                token.Append(c);
                hasToken = true;
            }
            if (hasToken) current.Add(token.ToString());
            commands.Add(current);
            return commands;
        }
    }
}
