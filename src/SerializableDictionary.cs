/*
 * A Dictionary that Unity can serialize: its entries are copied into two parallel lists before
 * serialization, and the dictionary is rebuilt from those lists afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
 
[Serializable]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
{
    [SerializeField]
    List<TKey> keys = new List<TKey>();
 
    [SerializeField]
    List<TValue> values = new List<TValue>();
 
    public void OnBeforeSerialize()
    {
        keys.Clear();
        values.Clear();
        foreach (var pair in this)
        {
            keys.Add(pair.Key);
            values.Add(pair.Value);
        }
    }
 
    public void OnAfterDeserialize()
    {
        // Clearing first keeps repeated deserialization from adding entries twice; Add still
        // throws if the lists hold a duplicate key.
        Clear();
        // The lists must line up pair by pair, so any difference in length is treated as corrupt
        // data.
        if (keys.Count != values.Count)
            throw new Exception(string.Format("there are {0} keys and {1} values after deserialization. Make sure that both key and value types are serializable.", keys.Count, values.Count));
        for (var i = 0; i < keys.Count; i++)
            Add(keys[i], values[i]);
    }
}
