// Stand-in for the game's ZNetView: holds the object's ZDO and its RPC handlers. InvokeRPC calls the
// handlers registered under that name at once, with the local session id as sender.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Made per instance (never copied by Instantiate), lazily, so a station waking before this view still finds them.
    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private Dictionary<string, Delegate> m_functions;

    private void Awake() => Ready();

    private void Ready()
    {
        if (m_functions == null) m_functions = new Dictionary<string, Delegate>();
        if (m_zdo != null) return;
        int prefab = Utils.GetPrefabName(gameObject).GetStableHashCode();
        m_zdo = ZDOMan.instance != null
            ? ZDOMan.instance.CreateNewZDO(transform.position, prefab)
            : new ZDO(prefab, transform.position, ZDOMan.GetSessionID());
        m_zdo.m_view = this;
    }

    // The ZDO stays behind, unloaded, where the object was.
    private void OnDestroy()
    {
        if (m_zdo == null) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.m_view = null;
    }

    public ZDO GetZDO()
    {
        Ready();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() => GetZDO().SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);

    private void Add(string name, Delegate f)
    {
        Ready();
        m_functions[name] = f;
    }

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // Every peer is this one process, so any target reaches the handler here (the handlers do the owner's part).
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        Ready();
        if (!m_functions.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try { f.DynamicInvoke(args); }
        catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
