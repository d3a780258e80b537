// Tests of the engine stand-in's run-time rules: life cycle, coroutines, Instantiate, Destroy, scene loads, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class EngineTests
{
    public class Probe : MonoBehaviour
    {
        public static List<string> log = new List<string>();
        void Awake() => log.Add("Awake");
        void OnEnable() => log.Add("OnEnable");
        void Start() => log.Add("Start");
        void Update() => log.Add("Update");
        void LateUpdate() => log.Add("LateUpdate");
        void OnDisable() => log.Add("OnDisable");
        void OnDestroy() => log.Add("OnDestroy");
    }
    public class Thrower : MonoBehaviour { void Update() => throw new InvalidOperationException("boom"); }

    [Fact]
    public void LifeCycleRunsInUnityOrderAndWaitsForActivation()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var logged = new List<string>();
        Engine.Logged += logged.Add;
        try
        {
            Probe.log.Clear();
            var go = new GameObject("a");
            go.SetActive(false);
            go.AddComponent<Thrower>();
            go.AddComponent<Probe>();
            Assert.Empty(Probe.log);
            go.SetActive(true);
            Assert.Equal(new[] { "Awake", "OnEnable" }, Probe.log);
            Engine.Frame();
            Engine.Frame();
            Assert.Equal(new[] { "Awake", "OnEnable", "Start", "Update", "LateUpdate", "Update", "LateUpdate" }, Probe.log);
            Assert.Contains(logged, l => l.Contains("boom") && l.Contains("Thrower.Update"));

            Probe.log.Clear();
            go.SetActive(false);
            Engine.Frame();
            Object.Destroy(go);
            Engine.Frame();
            Assert.Equal(new[] { "OnDisable", "OnDestroy" }, Probe.log);

            Probe.log.Clear();
            new GameObject("b").AddComponent<Probe>();
            Assert.Equal(new[] { "Awake", "OnEnable" }, Probe.log);
        }
        finally { Engine.Logged -= logged.Add; }
    }

    public class Chain : MonoBehaviour
    {
        public List<string> steps = new List<string>();
        public float doneAt = -1;
        public IEnumerator Outer()
        {
            steps.Add("start");
            yield return new WaitForSeconds(0.5f);
            steps.Add("waited " + Time.time.ToString("0.00"));
            yield return StartCoroutine(Inner());
            steps.Add("after inner");
            yield return Nested();
            steps.Add("done");
            doneAt = Time.time;
        }
        IEnumerator Inner() { yield return null; yield return 0; steps.Add("inner"); }
        IEnumerator Nested() { yield return new WaitForSeconds(0.25f); steps.Add("nested"); }
    }

    [Fact]
    public void CoroutineChainWaitsForSecondsAndNestedCoroutines()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var c = new GameObject("c").AddComponent<Chain>();
        c.StartCoroutine(c.Outer());
        Assert.Equal(new[] { "start" }, c.steps);
        Engine.RunFor(0.45f);
        Assert.Single(c.steps);
        Assert.True(Engine.RunUntil(() => c.doneAt >= 0, 5));
        Assert.Equal(new[] { "start", "waited 0.50", "inner", "after inner", "nested", "done" }, c.steps);
        Assert.InRange(c.doneAt, 0.84f, 0.91f);

        // a coroutine stops when its object is deactivated
        var d = new GameObject("d").AddComponent<Chain>();
        d.StartCoroutine(d.Outer());
        d.gameObject.SetActive(false);
        Engine.RunFor(2);
        Assert.Single(d.steps);
    }

    public class Holder : MonoBehaviour
    {
        public GameObject child;
        public Transform outside;
        public List<Holder> list = new List<Holder>();
        public Transform[] array;
        [SerializeField] Transform hidden;
        int secret = 1;
        public Transform Hidden { get => hidden; set => hidden = value; }
        public int Secret { get => secret; set => secret = value; }
    }

    [Fact]
    public void InstantiateCopiesTheHierarchyAndRemapsInnerReferences()
    {
        Engine.Reset();
        var other = new GameObject("other");
        var prefab = new GameObject("prefab");
        var child = new GameObject("child");
        child.transform.SetParent(prefab.transform, false);
        child.transform.localPosition = new Vector3(1, 2, 3);
        var h = prefab.AddComponent<Holder>();
        h.child = child;
        h.outside = other.transform;
        h.list.Add(h);
        h.array = new[] { child.transform, other.transform };
        h.Hidden = child.transform;
        h.Secret = 7;

        var copy = Object.Instantiate(prefab, new Vector3(10, 0, 0), Quaternion.identity);
        var ch = copy.GetComponent<Holder>();
        Assert.Equal("prefab(Clone)", copy.name);
        Assert.NotSame(child, ch.child);
        Assert.Same(copy.transform.Find("child").gameObject, ch.child);
        Assert.Equal(new Vector3(11, 2, 3), ch.child.transform.position);
        Assert.Same(other.transform, ch.outside);
        Assert.NotSame(h.list, ch.list);
        Assert.Same(ch, ch.list[0]);
        Assert.Same(ch.child.transform, ch.array[0]);
        Assert.Same(other.transform, ch.array[1]);
        Assert.Same(ch.child.transform, ch.Hidden);
        Assert.Equal(1, ch.Secret);
        Assert.Same(h, h.list[0]);
    }

    public class Killer : MonoBehaviour
    {
        public GameObject target;
        public bool aliveAfterDestroy;
        void Update() { if (target) { Destroy(target); aliveAfterDestroy = target != null; } }
    }

    [Fact]
    public void DestroyTakesEffectAtTheEndOfTheFrame()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        var target = new GameObject("target");
        var inner = new GameObject("inner").AddComponent<Probe>();
        inner.transform.SetParent(target.transform);
        new GameObject("killer").AddComponent<Killer>().target = target;
        Engine.Frame();
        Assert.True(target == null && inner == null && !target && target.Equals(null));
        Assert.True(Object.FindObjectOfType<Killer>().aliveAfterDestroy);

        var later = new GameObject("later");
        Object.Destroy(later, 1f);
        Engine.RunFor(0.9f);
        Assert.True(later != null);
        Engine.RunFor(0.2f);
        Assert.True(later == null);
    }

    [Fact]
    public void SceneLoadKeepsOnlyDontDestroyOnLoadRoots()
    {
        Engine.Reset();
        Engine.FixedDeltaTime = 0.05f;
        GameObject kept = null, first = null, second = null;
        Engine.RegisterScene("one", () =>
        {
            kept = new GameObject("kept");
            Object.DontDestroyOnLoad(kept);
            first = new GameObject("first");
            new GameObject("child").transform.SetParent(first.transform);
        });
        Engine.RegisterScene("two", () => second = new GameObject("second"));
        Engine.LoadScene("one");
        Engine.RunFor(1);
        Assert.Equal("one", SceneManager.GetActiveScene().name);

        var op = SceneManager.LoadSceneAsync("two");
        Assert.False(op.isDone);
        Assert.True(Engine.RunUntil(() => op.isDone, 1));
        Assert.True(kept != null && first == null && second != null);
        Assert.Null(GameObject.Find("first/child"));
        Assert.Equal("two", SceneManager.GetActiveScene().name);
        Assert.True(Time.timeSinceLevelLoad < 0.2f);
    }

    [Fact]
    public void PlayerPrefsAreReloadedFromTheirFile()
    {
        string dir = Path.Combine(Path.GetTempPath(), "prefs-test-" + Guid.NewGuid().ToString("N")), old = Engine.PersistentDataPath;
        Engine.PersistentDataPath = dir;
        try
        {
            Engine.Reset();
            PlayerPrefs.SetInt("n", 5);
            PlayerPrefs.SetFloat("f", 0.25f);
            PlayerPrefs.SetString("s", "a b\tc\nd=é");
            PlayerPrefs.Save();
            PlayerPrefs.SetInt("unsaved", 1);
            Engine.Reset();
            Assert.Equal(5, PlayerPrefs.GetInt("n"));
            Assert.Equal(0.25f, PlayerPrefs.GetFloat("f"));
            Assert.Equal("a b\tc\nd=é", PlayerPrefs.GetString("s"));
            Assert.False(PlayerPrefs.HasKey("unsaved"));
            Assert.Equal(9, PlayerPrefs.GetInt("s", 9));
        }
        finally { Engine.PersistentDataPath = old; Directory.Delete(dir, true); }
    }
}
