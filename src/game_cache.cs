/*
 * Keeps downloaded or supplied data as files under the persistent data folder, with a JSON
 * metadata file listing each entry's URL, local path, creation time, size and locked flag. Entries
 * are found by URL, and each file is named by the hex MD5 of its URL, so one URL always maps to
 * one file. load serves a cached entry when present; otherwise it downloads the data in a
 * coroutine, stores it and passes the entry to the callback. Each store updates a running byte
 * total and calls remove, which deletes the oldest unlocked entries once the total reaches the
 * limit. get, set, clear and load run init first, so metadata is read before use.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;

[System.Serializable]
public class game_cache_file 
{
	public string url = "";
	public string path = ""; // local path
	public string created = "";
	public int    size; // in bytes

	/// <summary>
	/// remove skips locked entries, so they survive trimming regardless of size.
	/// </summary>
	public bool locked = false;

	/// <summary>
	/// Private, so JsonUtility does not write it to metadata; it is set only on entries built for a
	/// failed download.
	/// </summary>
	private bool  isError = false;
	private string errorMessage = "";
	
	public void set_error(string message)
	{
		isError = true;
		errorMessage = message;
	}
	
	public bool error()
	{
		return isError;
	}
	
	public string message()
	{
		return errorMessage;
	}

	public Texture2D texture()
	{
		byte[] bytes = File.ReadAllBytes(path);
		// LoadImage replaces the 2x2 placeholder with the decoded image at its real size.
		var texture = new Texture2D(2, 2);
		texture.LoadImage(bytes);
		return texture;
	}
	
	public string text()
	{
		string src = File.ReadAllText(path);
		return src;
	}
	
	public byte[] bytes()
	{
		byte[] data = File.ReadAllBytes(path);
		return data;
	}

}

[System.Serializable]
public class game_cache_container  
{
	public List<game_cache_file> files = new List<game_cache_file>();

}

public class game_cache : MonoBehaviour
{
	private string directory;
	private string metadata;
	private game_cache_container container = new game_cache_container();
	private int maxCacheSize = 100000000; // 100mb
	/// <summary>
	/// Sum of entry sizes, rebuilt from metadata in init and adjusted by each add, replace and
	/// delete.
	/// </summary>
	private int currentCacheSize = 0;
	private bool _init = false;

	void Start()
	{
		init();
	}

	private void init()
	{
		// save also calls init; setting the flag first makes that nested call return at once.
		if(_init) return;
		_init = true;
		
		currentCacheSize = 0;
		
		directory = Application.persistentDataPath+"/cache_20120502";
		metadata = directory+"/metadata_20120502.data";

		if(!Directory.Exists(directory)) Directory.CreateDirectory(directory);
		
		// On first run this writes an empty container, so load always has a file to read.
		if(!File.Exists(metadata)) save();
		load();
		
		foreach(game_cache_file file in container.files)
		{
			currentCacheSize += file.size;
		}
		
		// Trims at startup in case earlier entries already exceed the limit.
		remove();
	}

	public void load(string url, Action<game_cache_file> callback = null)
	{
		StartCoroutine(load_routine(url,callback));
	}

	private IEnumerator load_routine(string url, Action<game_cache_file> callback = null)
	{
		init();
		
		game_cache_file cached_file = get(url);
		if(cached_file!=null)
		{
			if(callback!=null) callback(cached_file);
			yield break;
		}
		
		using var www = UnityWebRequest.Get(url);
		yield return www.SendWebRequest();
		
		
		// A failed download produces an entry carrying the error, which is passed back but never
		// added to the container or written to disk.
		if(www.isNetworkError || www.isHttpError)
		{
			game_cache_file error_file = new game_cache_file();
			error_file.url = url;
			error_file.set_error(www.error);
			
			if(callback!=null) callback(error_file);
			yield break;
		}
		
		game_cache_file file = new game_cache_file();
		file.url = url;
		file.path = directory+"/"+Md5Sum(url)+".bdata";
		file.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		file.size = www.downloadHandler.data.Length;
		container.files.Add(file);

		File.WriteAllBytes(file.path,www.downloadHandler.data);

		currentCacheSize += file.size;

		Debug.Log("new cache:"+url);

		save();
		remove();
		
		if(callback!=null) callback(file);
		
		yield break;
	}

	public game_cache_file get(string url)
	{
		init();

		foreach(game_cache_file file in container.files)
		{
			if(file.url!=url) continue;
			// An entry whose file has vanished is dropped and reported as a miss; returning
			// straight away means the list is not enumerated after the removal.
			if(!File.Exists(file.path))
			{
				currentCacheSize -= file.size;
				container.files.Remove(file);
				save();
				return null;
			}
			return file;
		}
		return null;
	}

	public void set(string url, byte[] data, bool locked = false)
	{
		init();
		game_cache_file file = get(url);
		if(file==null)
		{
			file = new game_cache_file();
			file.url = url;
			file.path = directory+"/"+Md5Sum(url)+".bdata";
			file.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			container.files.Add(file);
		}
		else
		{
			// On replacement, the old size is subtracted before the new one is added. For example,
			// a total of 500 with a 200-byte entry rewritten as 300 bytes becomes 600.
			currentCacheSize -= file.size;
		}
		file.locked = locked;
		file.size = data.Length;
		currentCacheSize += file.size;

		File.WriteAllBytes(file.path,data);
		save();
		
		remove();
	}

	public void set(string url, string data, bool locked = false)
	{
		init();
		game_cache_file file = get(url);
		if(file==null)
		{
			file = new game_cache_file();
			file.url = url;
			file.path = directory+"/"+Md5Sum(url)+".bdata";
			file.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			container.files.Add(file);
		}
		else
		{
			currentCacheSize -= file.size;
		}
		file.locked = locked;
		file.size = data.Length;
		currentCacheSize += file.size;

		File.WriteAllText(file.path,data);
		save();
		
		remove();
	}

	public void clear()
	{
		init();
		foreach(game_cache_file file in container.files)
		{
			File.Delete(file.path);
		}
		
		//reset container
		container.files = new List<game_cache_file>();
		
		save(); // save container
		
		// This also deletes the metadata just saved, so it is rewritten as an empty container and
		// reloaded below.
		Directory.Delete(directory, true);
		
		if(!Directory.Exists(directory)) Directory.CreateDirectory(directory);
		
		if(!File.Exists(metadata)) save();
		load();
		
		currentCacheSize = 0;
	}

	private void load()
	{
		container = JsonUtility.FromJson<game_cache_container>(File.ReadAllText(metadata));
	}

	private void save()
	{
		init();
		string text = JsonUtility.ToJson(container,true);
		File.WriteAllText(metadata,text);
	}

	private void remove()
	{
		Debug.Log("cache size ("+container.files.Count+")="+(currentCacheSize/1000000f).ToString("0.00"));
	
		if(currentCacheSize<maxCacheSize) return;

		// For example, a total of 100,000,500 against the 100,000,000 limit gives 500 bytes to
		// free.
		int needToRemove = currentCacheSize - maxCacheSize;
		Debug.Log("need_to_remove="+(needToRemove/1000000f).ToString("0.00"));

		// sorting by date modified
		for (int i = 0; i < container.files.Count; i++)
		for (int j = i + 1; j < container.files.Count; j++)
		{
			// Each later entry that is older than entry i is swapped into place i, which leaves
			// the list ordered oldest first.
			TimeSpan diff = DateTime.Parse(container.files[j].created) - DateTime.Parse(container.files[i].created);
			if (diff.TotalHours<0)
			{
				game_cache_file temp = container.files[i];
				container.files[i] = container.files[j];
				container.files[j] = temp;
			}
		}

		// list for removing
		List<game_cache_file> removed = new List<game_cache_file>();
		foreach(game_cache_file file in container.files)
		{
			// Removal continues while the remaining amount is zero or more. With 500 to free,
			// removing a 300-byte entry leaves 200, and a following 400-byte entry takes it to
			// -200, which stops the loop.
			if(needToRemove<0) break;
			if(file.locked) continue;
			needToRemove -= file.size;
			removed.Add(file);
		}

		// deleting files from cache
		foreach(game_cache_file file in removed)
		{
			currentCacheSize -= file.size;
			File.Delete(file.path);
			container.files.Remove(file);
		}

		save();

		Debug.Log("cache size ("+container.files.Count+")="+(currentCacheSize/1000000f).ToString("0.00"));
	}

	public string Md5Sum(string strToEncrypt)
	{
		System.Text.UTF8Encoding ue = new System.Text.UTF8Encoding();
		byte[] bytes = ue.GetBytes(strToEncrypt);
		
		// hash bytes
		MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
		byte[] hashBytes = md5.ComputeHash(bytes);
		
		// Convert the hash bytes to a string (base 16)
		string hashString = "";
		for (int i = 0; i < hashBytes.Length; i++)
		{
			// Each byte becomes two lowercase hex digits, so 16 hash bytes give 32 characters.
			hashString += Convert.ToString(hashBytes[i], 16).PadLeft(2, '0');
		}
		
		return hashString.PadLeft(32, '0');
	}
}
