// Stand-in for REPOLib's network prefab registry: what another peer can spawn by name.
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (!PhotonNetwork.prefabs.ContainsKey(prefab.name)) PhotonNetwork.prefabs[prefab.name] = prefab;
        }

        public static GameObject SpawnNetworkPrefab(string prefabId, Vector3 position, Quaternion rotation) =>
            PhotonNetwork.Instantiate(prefabId, position, rotation);
    }
}
