// Stand-in for Unity's UnityEngine object model (Object, components, GameObject) (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEditor")]

namespace UnityEngine
{
	public enum HideFlags { DontSave = 52 }

	public class Object
	{
		internal static List<Object> s_live = new List<Object>();
		static int s_nextId = 1;

		int m_instanceID;
		internal bool m_destroyed;
		internal bool m_persistent;

		public string name { get; set; } = "";
		public HideFlags hideFlags { get; set; }

		public Object()
		{
			m_instanceID = s_nextId++;
			s_live.Add(this);
		}

		// Calls a Unity message (Awake, OnEnable...) of any visibility, as Unity does.
		internal static void SendMessage(object target, string message)
		{
			for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null)
				{
					try { m.Invoke(target, null); }
					catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
					return;
				}
			}
		}

		public static void DestroyImmediate(Object obj)
		{
			if (obj == null)
				return;
			// Only a ScriptableObject gets a message here, and only OnDisable. Unity also sends
			// OnDestroy, and sends messages to destroyed components as well.
			if (obj is ScriptableObject)
				SendMessage(obj, "OnDisable");
			obj.m_destroyed = true;
			s_live.Remove(obj);
		}

		// The live objects of that type, assets left out; as in Unity, the array is of that type (e.g. a GameObject[]).
		public static Object[] FindObjectsOfType(Type type)
		{
			List<Object> found = new List<Object>();
			foreach (Object o in s_live)
				if (type.IsInstanceOfType(o) && !o.m_destroyed && !o.m_persistent)
					found.Add(o);
			Object[] result = (Object[])Array.CreateInstance(type, found.Count);
			found.CopyTo(result);
			return result;
		}

		internal static void ResetAll()
		{
			s_live.Clear();
		}

		static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn)
				return an && bn;
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b) { return !(a == b); }

		public override bool Equals(object other)
		{
			if (other == null)
				return IsNull(this);
			return other is Object o && this == o;
		}

		public override int GetHashCode() { return m_instanceID; }

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }
	}

	public class ScriptableObject : Object
	{
		public static ScriptableObject CreateInstance(Type type)
		{
			ScriptableObject so = CreateSilently(type);
			SendMessage(so, "Awake");
			SendMessage(so, "OnEnable");
			return so;
		}

		internal static ScriptableObject CreateSilently(Type type)
		{
			return (ScriptableObject)Activator.CreateInstance(type, true);
		}
	}

	public class Component : Object
	{
		internal GameObject m_gameObject;

		public GameObject gameObject { get { return m_gameObject; } }
	}

	public class Behaviour : Component
	{
		bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				SendMessage(this, value ? "OnEnable" : "OnDisable");
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Transform : Component
	{
		List<Transform> m_children = new List<Transform>();

		/// <summary>
		/// Nothing adds to this list, so childCount is always 0 and GetChild always throws; Unity's
		/// Transform keeps the real hierarchy.
		/// </summary>
		public int childCount { get { return m_children.Count; } }

		public Transform GetChild(int index) { return m_children[index]; }
	}

	public sealed class GameObject : Object
	{
		List<Component> m_components = new List<Component>();
		Transform m_transform;

		public GameObject(string name)
		{
			this.name = name;
			m_transform = new Transform();
			m_transform.m_gameObject = this;
			m_transform.name = name;
			m_components.Add(m_transform);
		}

		public Transform transform { get { return m_transform; } }
		public int layer { get; set; }
		/// <summary>
		/// Always true here, even for a GameObject Unity would see as inactive.
		/// </summary>
		public bool activeInHierarchy { get { return true; } }

		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			c.m_gameObject = this;
			c.name = name;
			m_components.Add(c);
			// Outside play mode, only a class that carries [ExecuteInEditMode] gets its messages.
			if (!Application.isPlaying && !type.IsDefined(typeof(ExecuteInEditMode), false))
				return c;
			SendMessage(c, "Awake");
			if (!(c is Behaviour b) || b.enabled)
				SendMessage(c, "OnEnable");
			return c;
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public T GetComponent<T>()
		{
			foreach (Component c in m_components)
				if (c is T t)
					return t;
			return default(T);
		}
	}

	public class Renderer : Component
	{
		public Material[] sharedMaterials { get; set; } = new Material[0];
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
	}

	public sealed class Mesh : Object { }

	public sealed class Terrain : Behaviour
	{
		public Material materialTemplate { get; set; }
	}

	public sealed class Camera : Behaviour { }
}
