// Stand-in for Unity's UnityEditor attributes (Unity is not on these machines); plain, only the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEditor
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class InitializeOnLoadAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public sealed class MenuItem : Attribute
	{
		public string menuItem;

		public MenuItem(string itemName) { menuItem = itemName; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class CustomEditor : Attribute
	{
		internal Type m_inspectedType;
		internal bool m_editorForChildClasses;

		/// <summary>
		/// Unlike Unity, which also has a one-argument constructor where editorForChildClasses
		/// defaults to false, this stub needs both arguments.
		/// </summary>
		public CustomEditor(Type inspectedType, bool editorForChildClasses)
		{
			m_inspectedType = inspectedType;
			m_editorForChildClasses = editorForChildClasses;
		}
	}

	// Reflection over the assemblies the host loaded (Host.LoadEditor).
	internal static class EditorReflection
	{
		internal static List<Assembly> s_assemblies = new List<Assembly>();

		const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

		internal static IEnumerable<Type> Types()
		{
			foreach (Assembly a in s_assemblies)
			{
				Type[] types;
				try { types = a.GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				foreach (Type t in types)
					yield return t;
			}
		}

		internal static IEnumerable<MethodInfo> MethodsWith<T>() where T : Attribute
		{
			foreach (Type t in Types())
				foreach (MethodInfo m in t.GetMethods(AnyStatic | BindingFlags.DeclaredOnly))
					if (m.IsDefined(typeof(T), false))
						yield return m;
		}

		// The static message (e.g. OnPostprocessAllAssets) of every subclass of baseType that has one.
		internal static IEnumerable<MethodInfo> Messages(Type baseType, string message)
		{
			foreach (Type t in Types())
				if (t.IsSubclassOf(baseType) && t.GetMethod(message, AnyStatic | BindingFlags.DeclaredOnly) is MethodInfo m)
					yield return m;
		}

		internal static object Invoke(MethodInfo m, object target, object[] args)
		{
			try { return m.Invoke(target, args); }
			catch (TargetInvocationException e)
			{
				UnityEngine.Debug.LogException(e.InnerException);
				return null;
			}
		}

		internal static Type FindType(string fullName, string assemblyName)
		{
			Type t = s_assemblies.Select(a => a.GetType(fullName)).FirstOrDefault(x => x != null) ?? Type.GetType(fullName + ", " + assemblyName);
			if (t != null)
				return t;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if ((t = a.GetType(fullName)) != null)
					return t;
			return null;
		}
	}
}

namespace UnityEditor.Callbacks
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PostProcessBuildAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PostProcessSceneAttribute : Attribute { }
}
