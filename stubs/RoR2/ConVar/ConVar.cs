// Stand-in for the game (RoR2.ConVar), written from this plugin's calls.
namespace RoR2.ConVar
{
    // A console variable: holds its value as a string.
    public abstract class BaseConVar
    {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;
        private string value;

        protected BaseConVar() { }

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
        {
            this.name = name;
            this.flags = flags;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
            value = defaultValue;
        }

        /// <summary>
        /// Stores the string unparsed; in the game each subclass parses and keeps its own value.
        /// </summary>
        public virtual void SetString(string newValue) { value = newValue; }

        public virtual string GetString() => value;
    }

    public class StringConVar : BaseConVar
    {
        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText) : base(name, flags, defaultValue, helpText) { }

        public string value { get => GetString(); set => SetString(value); }
    }
}
