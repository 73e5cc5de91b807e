// Stand-in for Photon's ExitGames.Client.Photon: the Hashtable that carries room and player properties, and the
// connection protocol setting (kept; nothing connects).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { WebSocketSecure = 5 }

    /// <summary>Object keys and values; the indexer answers null for a missing key and foreach gives DictionaryEntry items.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var v) ? v : null;
            set => base[key] = value;
        }

        public new IEnumerator<DictionaryEntry> GetEnumerator()
        {
            foreach (var p in (Dictionary<object, object>)this) yield return new DictionaryEntry(p.Key, p.Value);
        }

        public override string ToString() => "{" + string.Join(", ", ((Dictionary<object, object>)this).Select(p => "(" + p.Key?.GetType().Name + ")" + p.Key + "=(" + p.Value?.GetType().Name + ")" + p.Value)) + "}";
    }
}
