/*
 * Maps integer ids to spawnable objects. Ids from 0 upward index the prefabs list, so every node
 * must register prefabs in the same order. Generator ids are computed from a name, so any node
 * that registers the same name gets the same id. InstantiatePrefab with a reader uses the top byte
 * of the id to choose between the two kinds.
 */
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;
using UnityEngine;

/***
 * The IDs created of these objects will be the same on all nodes.
 **/
[System.Serializable]
public class NetworkPrefabs {
    public delegate GameObject DeserializeGenerated(Vector3 position, Quaternion rotation, NetDataReader reader);
    public delegate void SerializeGenerated(NetDataWriter writer);

    public List<GameObject> prefabs = new List<GameObject>();

    private class PrefabGenerator {
        public string name;
        public DeserializeGenerated deserializeGenerated;
    }

    Dictionary<int, PrefabGenerator> generators = new Dictionary<int, PrefabGenerator>();

    public int RegisterPrefab(GameObject prefab) {
        prefabs.Add(prefab);
        // The id is the list index. Registering the same prefab twice yields two ids, and
        // GetPrefabId returns the first.
        return prefabs.Count - 1;
    }

    private int PrefabIdFromName(string name) {
        // FNV-1a hash
        uint bits = 2166136261;
        for (int i = 0; i < name.Length; ++i) {
            bits = bits ^ name[i];
            bits *= 16777619;
        }
        // Forcing the top byte to 0xFF makes the id negative as an int, so it never overlaps a
        // list index. Only 24 hash bits remain, and a later name with the same id replaces the
        // earlier generator.
        return (int)(0xFF000000 | (bits & 0x00FFFFFF));
    }

    public int RegisterPrefab(string name, DeserializeGenerated deserialize) {
        int id = PrefabIdFromName(name);
        generators[id] = new PrefabGenerator() { name = name, deserializeGenerated = deserialize };
        return id;
    }

    public int GetPrefabId(GameObject prefab) {
        return prefabs.IndexOf(prefab);
    }

    public GameObject InstantiatePrefab(int prefab, Vector3 position, Quaternion rotation) {
        // Generator ids are negative and always fail this range check.
        if(prefab < 0 || prefab >= prefabs.Count) {
            Debug.LogWarning("Prefab not found: " + prefab);
            return null;
        }

        return GameObject.Instantiate(prefabs[prefab], position, rotation);
    }

    public GameObject InstantiatePrefab(int id, Vector3 position, Quaternion rotation, NetDataReader reader) {
        // The shift is arithmetic, and masking with 0xFF isolates the top byte. List indices below
        // 2^24 have a top byte of 0 and fall back to plain instantiation.
        if( (id>>24 & 0xFF) != 0xFF) {
            Debug.LogWarning("InstatiatePrefab: generator parameters provided, but prefab is a normal prefab");
            return InstantiatePrefab(id, position, rotation);
        }
        PrefabGenerator generator;
        if (!generators.TryGetValue(id, out generator)) {
            Debug.Log("Not found: " + id);
            return null;
        }

        return generator.deserializeGenerated(position, rotation, reader);
    }

    public bool IsValid(int id) {
        return (id >= 0 && id < prefabs.Count) || generators.ContainsKey(id);
    }
}
