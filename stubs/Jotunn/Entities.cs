// Stand-in for Jotunn's entities: only what the plugin calls, written from its use.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;
        public virtual bool OnlyAdmin => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomLocalization
    {
        private const string English = "English";
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!_languages.TryGetValue(language, out Dictionary<string, string> tokens))
            {
                _languages[language] = tokens = new Dictionary<string, string>();
            }

            foreach (var pair in tokenValue)
            {
                tokens[pair.Key.TrimStart('$')] = pair.Value;
            }

            LocalizationManager.Instance.Refresh();
        }

        // "$token" or "token" in the game's selected language, else English, else the word as given.
        public string TryTranslate(string word)
        {
            string token = word?.TrimStart('$') ?? string.Empty;
            string language = Localization.instance?.GetSelectedLanguage() ?? English;
            return Lookup(language, token) ?? Lookup(English, token) ?? word;
        }

        internal Dictionary<string, string> Table(string language) =>
            _languages.TryGetValue(language, out Dictionary<string, string> tokens) ? tokens : new Dictionary<string, string>();

        private string Lookup(string language, string token) =>
            _languages.TryGetValue(language, out Dictionary<string, string> tokens) && tokens.TryGetValue(token, out string text) ? text : null;
    }

    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            Name = name;
            OnServerReceive = serverReceive;
            OnClientReceive = clientReceive;
        }

        public string Name { get; }
        internal CoroutineHandler OnServerReceive { get; }
        internal CoroutineHandler OnClientReceive { get; }

        /// <summary>
        /// The target is ignored here: the package goes to whichever side plays the opposite role,
        /// while Jotunn sends it to the peer with that id.
        /// </summary>
        public void SendPackage(long target, ZPackage package) => NetworkManager.Instance.Send(this, package);

        // Peers stand for the other role, which this process may play later: one package goes for the whole list.
        public void SendPackage(List<ZNetPeer> peers, ZPackage package)
        {
            if (peers != null && peers.Any()) NetworkManager.Instance.Send(this, package);
        }
    }
}
