/*
 * Previews a UI Toolkit layout with demo data. Awake makes sure the object has a UIDocument and
 * gives it the configured panel settings and layout. One frame later, Start finds the fixture type
 * by name through reflection and calls its public static method that takes the UIDocument. If no
 * type is set, the layout renders without data. If the type or method cannot be found, or the call
 * throws, the error is logged and the call is skipped.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

// Shows a UXML layout and fills it through a static demo fixture found by its type name
public class UIPreviewLoader : MonoBehaviour
{
    [SerializeField]
    private VisualTreeAsset _uxml;

    [SerializeField]
    private PanelSettings _panelSettings;

    [Tooltip("Short class name of the fixture to invoke (e.g. 'GuildPanelDemoData').")]
    [SerializeField]
    private string _demoFixtureType;

    [SerializeField]
    private string _demoFixtureMethod = "Apply";

    private UIDocument _doc;

    private void Awake()
    {
        // Uses a UIDocument already on this object, and adds one only when there is none.
        _doc = GetComponent<UIDocument>();
        if (_doc == null)
        {
            _doc = gameObject.AddComponent<UIDocument>();
        }

        // A field left unset keeps the document's current value instead of clearing it.
        if (_panelSettings != null)
        {
            _doc.panelSettings = _panelSettings;
        }

        if (_uxml != null)
        {
            _doc.visualTreeAsset = _uxml;
        }
    }

    // Waits one frame so the document has built its tree before the fixture runs
    private System.Collections.IEnumerator Start()
    {
        yield return null;
        InvokeFixture();
    }

    private void InvokeFixture()
    {
        string sceneName = gameObject.scene.name;

        if (string.IsNullOrWhiteSpace(_demoFixtureType))
        {
            Debug.Log($"[INFO][{sceneName}][UIPreviewLoader][InvokeFixture] No fixture type set; rendering UXML without data.");
            return;
        }

        Type fixtureType = ResolveTypeByShortName(_demoFixtureType);
        if (fixtureType == null)
        {
            Debug.LogError($"[ERROR][{sceneName}][UIPreviewLoader][InvokeFixture] preview_fixture_failed reason=Type '{_demoFixtureType}' not found in any loaded assembly.");
            return;
        }

        // A blank method name falls back to Apply.
        string methodName = string.IsNullOrWhiteSpace(_demoFixtureMethod) ? "Apply" : _demoFixtureMethod;
        // Only a public static method whose single parameter is a UIDocument matches. An instance
        // method or other parameters leave this null.
        MethodInfo method = fixtureType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(UIDocument) }, null);
        if (method == null)
        {
            Debug.LogError($"[ERROR][{sceneName}][UIPreviewLoader][InvokeFixture] preview_fixture_failed reason=Static method '{methodName}(UIDocument)' not found on '{fixtureType.FullName}'.");
            return;
        }

        try
        {
            method.Invoke(null, new object[] { _doc });
        }
        catch (Exception ex)
        {
            // Reflection wraps an exception thrown by the fixture in a TargetInvocationException,
            // so the inner exception is logged when there is one.
            Exception cause = ex is TargetInvocationException invocation ? invocation.InnerException ?? ex : ex;
            Debug.LogError($"[ERROR][{sceneName}][UIPreviewLoader][InvokeFixture] preview_fixture_failed reason={cause.Message}");
        }
    }

    // Looks the type up directly first, then by short or full name in every loaded assembly
    private static Type ResolveTypeByShortName(string shortName)
    {
        // Type.GetType finds a namespace-qualified name in the calling assembly or core library,
        // or an assembly-qualified name. A short name from another assembly falls through to the
        // scan below.
        Type direct = Type.GetType(shortName);
        if (direct != null)
        {
            return direct;
        }

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still lists the ones that did load,
                // with nulls in place of the failures. Those nulls are skipped below.
                types = ex.Types;
            }

            if (types == null) continue;

            foreach (Type type in types)
            {
                if (type == null) continue;
                // The first match wins, so if two assemblies share a short name, assembly load
                // order decides which one is used.
                if (type.Name == shortName || type.FullName == shortName)
                {
                    return type;
                }
            }
        }

        return null;
    }
}
