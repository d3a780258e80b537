// Tests of the engine stand-in's surface: PNG pixels, web requests with forms and the host map, JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class EngineSurfaceTests
{
    class Runner : MonoBehaviour { }

    [Fact]
    public void Png_encode_then_decode_keeps_size_and_pixels()
    {
        Engine.Reset();
        var tex = new Texture2D(3, 2);
        tex.SetPixel(1, 0, new Color32(200, 10, 30, 255));
        tex.SetPixel(2, 1, new Color32(0, 0, 255, 128));
        tex.Apply();
        var back = new Texture2D(2, 2);
        Assert.True(back.LoadImage(tex.EncodeToPNG()));
        Assert.Equal((3, 2), (back.width, back.height));
        Assert.Equal(new Color32(200, 10, 30, 255).ToString(), ((Color32)back.GetPixel(1, 0)).ToString());
        Assert.Equal(new Color32(0, 0, 255, 128).ToString(), ((Color32)back.GetPixel(2, 1)).ToString());
        var locked = new Texture2D(2, 2);
        locked.LoadImage(tex.EncodeToPNG(), true);
        Assert.ThrowsAny<Exception>(() => locked.EncodeToPNG());
    }

    // A loopback listener that answers each request with "<code> <method> <path> <content-type>\n<body>".
    static (HttpListener, int) Listen(int code)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var l = new HttpListener();
        l.Prefixes.Add($"http://127.0.0.1:{port}/");
        l.Start();
        Task.Run(async () =>
        {
            while (l.IsListening)
            {
                HttpListenerContext c;
                try { c = await l.GetContextAsync(); } catch { return; }
                string body = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var reply = Encoding.UTF8.GetBytes($"{c.Request.HttpMethod} {c.Request.Url.PathAndQuery} {c.Request.ContentType}\n{body}");
                c.Response.StatusCode = code;
                c.Response.AddHeader("X-Echo", "yes");
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        });
        return (l, port);
    }

    static UnityWebRequest Send(string url, WWWForm form)
    {
        UnityWebRequest done = null;
        IEnumerator Go()
        {
            var www = form == null ? UnityWebRequest.Get(url) : UnityWebRequest.Post(url, form);
            yield return www.SendWebRequest();
            done = www;
        }
        new GameObject("runner").AddComponent<Runner>().StartCoroutine(Go());
        Assert.True(Engine.RunUntil(() => done != null, 10f));
        return done;
    }

    [Fact]
    public void Web_request_posts_form_and_reads_reply_also_through_host_map()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var (l, port) = Listen(200);
        try
        {
            var form = new WWWForm();
            form.AddField("data", "packed=1");
            form.AddBinaryData("image", Encoding.ASCII.GetBytes("PNGBYTES"), "a.png", "image/png");
            var www = Send($"http://127.0.0.1:{port}/svc/app?x=1", form);
            Assert.False(www.isNetworkError || www.isHttpError);
            Assert.Equal(200, www.responseCode);
            Assert.Equal("yes", www.GetResponseHeader("x-echo"));
            string text = www.downloadHandler.text;
            Assert.StartsWith("POST /svc/app?x=1 multipart/form-data", text);
            Assert.Contains("name=\"data\"", text);
            Assert.Contains("packed=1", text);
            Assert.Contains("filename=\"a.png\"", text);
            Assert.Contains("PNGBYTES", text);

            Engine.HostMap["game.example"] = $"http://127.0.0.1:{port}";
            var mapped = Send("https://game.example/a/b?y=2", null);
            Assert.Equal(200, mapped.responseCode);
            Assert.StartsWith("GET /a/b?y=2 ", mapped.downloadHandler.text);
        }
        finally { l.Stop(); Engine.HostMap.Remove("game.example"); }
    }

    [Fact]
    public void Web_request_reports_http_and_network_errors()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var (l, port) = Listen(404);
        try
        {
            var www = Send($"http://127.0.0.1:{port}/missing", null);
            Assert.True(www.isHttpError);
            Assert.False(www.isNetworkError);
            Assert.Equal(404, www.responseCode);
            Assert.Contains("404", www.error);
        }
        finally { l.Stop(); }
        var down = Send($"http://127.0.0.1:{port}/gone", null);
        Assert.True(down.isNetworkError);
        Assert.False(string.IsNullOrEmpty(down.error));
    }

    [Serializable] public class Item { public string key; public int count; }
    [Serializable]
    public class Box
    {
        public string title = "";
        public float ratio;
        public long big;
        public bool on;
        public List<Item> items = new List<Item>();
        public int[] ids;
        [SerializeField] int hidden;
        public int Hidden { get => hidden; set => hidden = value; }
        [NonSerialized] public int skipped;
    }

    [Fact]
    public void Json_round_trip_keeps_fields_lists_and_nested_classes()
    {
        var box = new Box { title = "a \"q\"\n", ratio = 0.25f, big = 1L << 40, on = true, ids = new[] { 3, 4 }, skipped = 9, Hidden = 7 };
        box.items.Add(new Item { key = "k1", count = 1 });
        box.items.Add(new Item { key = "k2", count = 2 });
        foreach (bool pretty in new[] { false, true })
        {
            string json = JsonUtility.ToJson(box, pretty);
            Assert.DoesNotContain("skipped", json);
            var back = JsonUtility.FromJson<Box>(json);
            Assert.Equal(JsonUtility.ToJson(box), JsonUtility.ToJson(back));
            Assert.Equal((box.title, box.ratio, box.big, true, 7, 0), (back.title, back.ratio, back.big, back.on, back.Hidden, back.skipped));
            Assert.Equal("k2", back.items[1].key);
            Assert.Equal(new[] { 3, 4 }, back.ids);
        }
        Assert.Equal("{\"title\":\"x\",\"ratio\":0,\"big\":0,\"on\":false,\"items\":[],\"ids\":[],\"hidden\":0}",
            JsonUtility.ToJson(JsonUtility.FromJson<Box>("{\"title\":\"x\",\"unknown\":1}")));
    }
}
