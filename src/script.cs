/*
 * A serializable list of string key and value pairs. add appends without checking keys, so
 * duplicate keys are kept in insertion order.
 */
using System.Collections.Generic;

[System.Serializable]
public class game_data
{
    public List<game_data_prop> data = new List<game_data_prop>();
    
    public void add(string key, string val)
    {
        var prop = new game_data_prop
        {
            key = key,
            val = val
        };
        
        data.Add(prop);
    }
}

[System.Serializable]
public class game_data_prop
{
    public string key;
    public string val;
}
