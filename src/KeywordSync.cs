using System.Collections.Generic;
using HarmonyLib;

namespace SeldeNo
{
    /// <summary>
    /// In multiplayer the server's keyword lists win: the server sends every route's and shared
    /// group's keywords to a client when it joins and whenever one of its keyword settings changes,
    /// and a client uses what it received instead of its own settings.
    /// </summary>
    internal static class KeywordSync
    {
        private const string RpcName = "SeldeNo_Keywords";

        /// <summary>
        /// The lists the server sent, by route id or group SyncId; null until a server sent them.
        /// </summary>
        private static Dictionary<string, string[]> _received;

        internal static string[] GetKeywords(string syncId, string[] local)
        {
            if (_received != null && ZNet.instance != null && !ZNet.instance.IsServer() &&
                _received.TryGetValue(syncId, out string[] keywords))
                return keywords;
            return local;
        }

        internal static void NotifyLocalKeywordChanged()
        {
            SendTo(ZRoutedRpc.Everybody);
        }

        internal static void Reset()
        {
            _received = null;
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null) return;
            rpc.Register<ZPackage>(RpcName, Receive);
            rpc.m_onNewPeer += SendTo;
        }

        private static void SendTo(long peer)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            List<KeyValuePair<string, string[]>> lists = new List<KeyValuePair<string, string[]>>();
            foreach (RouteDefinition route in RouteRegistry.All)
                lists.Add(new KeyValuePair<string, string[]>(route.Id, route.Keywords));
            foreach (SharedRouteGroup group in SharedRouteRegistry.All)
                lists.Add(new KeyValuePair<string, string[]>(group.SyncId, group.Keywords));

            ZPackage package = new ZPackage();
            package.Write(lists.Count);
            foreach (KeyValuePair<string, string[]> list in lists)
            {
                package.Write(list.Key);
                package.Write(list.Value.Length);
                foreach (string keyword in list.Value)
                    package.Write(keyword ?? "");
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, package);
        }

        private static void Receive(long sender, ZPackage package)
        {
            // The server keeps its own settings; only clients take the lists.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            Dictionary<string, string[]> received = new Dictionary<string, string[]>();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string id = package.ReadString();
                string[] keywords = new string[package.ReadInt()];
                for (int k = 0; k < keywords.Length; k++)
                    keywords[k] = package.ReadString();
                received[id] = keywords;
            }
            _received = received;
            ContainerRegistry.ReindexAll();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class KeywordSyncRegisterPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            KeywordSync.Register(ZRoutedRpc.instance);
        }
    }
}
