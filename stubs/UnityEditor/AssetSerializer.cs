// Stand-in for Unity's asset serialization (Unity is not on these machines); plain, only what CreateAsset/SaveAssets/LoadAssetAtPath need.
// An asset file is a JSON dump of the object's type and serialized fields: public fields and [SerializeField] private ones,
// recursing into [Serializable] classes, lists and arrays; UnityEngine.Object references are written as asset paths.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
	/// <summary>
	/// Writes an asset as indented JSON holding its type, its assembly and its fields, or a
	/// material's shader, textures and vectors, and reads such a file back. Unity instead saves
	/// assets as YAML or binary files that refer to other objects by file ID and GUID, not by path.
	/// </summary>
	internal static class AssetSerializer
	{
		const int MaxDepth = 10;

		internal static void Write(Object obj, string path)
		{
			JsonObject root = new JsonObject();
			root["type"] = obj.GetType().FullName;
			root["assembly"] = obj.GetType().Assembly.GetName().Name;
			// A material keeps only its shader name, textures and vectors here. A Unity material
			// asset also saves its float properties and keywords.
			if (obj is Material mat)
			{
				mat.m_changed = false;
				root["shader"] = mat.shader != null ? mat.shader.name : null;
				JsonObject textures = new JsonObject();
				foreach (KeyValuePair<string, Texture> t in mat.m_textures)
					textures[t.Key] = ToJson(t.Value, typeof(Texture), 0);
				root["textures"] = textures;
				JsonObject vectors = new JsonObject();
				foreach (KeyValuePair<string, Vector4> v in mat.m_vectors)
					vectors[v.Key] = ToJson(v.Value, typeof(Vector4), 0);
				root["vectors"] = vectors;
			}
			else
				root["fields"] = ToJson(obj, obj.GetType(), 0, true);
			File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
		}

		static JsonObject Parse(string path)
		{
			try { return JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
			catch (JsonException) { return null; }
		}

		// A new object of the type the file names (no messages sent), or null when the file is not such a dump.
		internal static Object Create(string path)
		{
			JsonObject root = Parse(path);
			if (root == null || root["type"] == null)
				return null;
			Type type = EditorReflection.FindType((string)root["type"], (string)root["assembly"]);
			if (type == typeof(Material))
				return new Material(root["shader"] != null ? Shader.Find((string)root["shader"]) : null);
			if (type != null && type.IsSubclassOf(typeof(ScriptableObject)))
				return ScriptableObject.CreateSilently(type);
			return null;
		}

		internal static void Read(Object obj, string path)
		{
			JsonObject root = Parse(path);
			if (root == null)
				return;
			if (obj is Material mat)
			{
				mat.m_changed = false;
				if (root["textures"] is JsonObject textures)
					foreach (KeyValuePair<string, JsonNode> t in textures)
						mat.m_textures[t.Key] = (Texture)FromJson(t.Value, typeof(Texture));
				if (root["vectors"] is JsonObject vectors)
					foreach (KeyValuePair<string, JsonNode> v in vectors)
						mat.m_vectors[v.Key] = (Vector4)FromJson(v.Value, typeof(Vector4));
			}
			else if (root["fields"] is JsonObject fields)
				ReadFields(obj, obj.GetType(), fields);
		}

		static List<FieldInfo> Fields(Type type)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && Serializable(f.FieldType))
						fields.Add(f);
			return fields;
		}

		static bool Serializable(Type type)
		{
			if (type.IsArray)
				return type.GetArrayRank() == 1 && !type.GetElementType().IsArray && Serializable(type.GetElementType());
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				return Serializable(type.GetGenericArguments()[0]);
			return type.IsPrimitive || type == typeof(string) || type.IsEnum || typeof(Object).IsAssignableFrom(type) || Composite(type);
		}

		static bool Composite(Type type)
		{
			return type.IsSerializable && !type.IsGenericType && !type.IsAbstract && !type.IsPrimitive && !type.IsEnum && type != typeof(string)
				&& !typeof(Delegate).IsAssignableFrom(type) && !type.Assembly.GetName().Name.StartsWith("System") && type.Assembly != typeof(object).Assembly;
		}

		static JsonNode ToJson(object value, Type type, int depth, bool top = false)
		{
			if (value == null)
				return null;
			if (!top && value is Object obj)
				return obj != null && AssetDatabase.Contains(obj) ? AssetDatabase.GetAssetPath(obj) : null;
			if (type == typeof(string))
				return (string)value;
			if (type.IsEnum)
				return Convert.ToInt64(value);
			if (type == typeof(bool))
				return (bool)value;
			if (type == typeof(float) || type == typeof(double))
			{
				double d = Convert.ToDouble(value);
				return double.IsFinite(d) ? JsonValue.Create(d) : JsonValue.Create(d.ToString(CultureInfo.InvariantCulture));
			}
			if (type.IsPrimitive)
				return Convert.ToDecimal(value);
			if (value is IList list)
			{
				Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
				JsonArray array = new JsonArray();
				foreach (object item in list)
					array.Add(ToJson(item, element, depth + 1));
				return array;
			}
			if (depth > MaxDepth)
				return null;
			JsonObject o = new JsonObject();
			foreach (FieldInfo f in Fields(type))
				o[f.Name] = ToJson(f.GetValue(value), f.FieldType, depth + 1);
			return o;
		}

		static void ReadFields(object target, Type type, JsonObject fields)
		{
			foreach (FieldInfo f in Fields(type))
			{
				JsonNode node;
				if (fields.TryGetPropertyValue(f.Name, out node))
					f.SetValue(target, FromJson(node, f.FieldType));
			}
		}

		static object FromJson(JsonNode node, Type type)
		{
			// A null entry gives null for a [Serializable] class field here. Unity never leaves
			// such a field null; it fills it with a new instance.
			if (node == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (typeof(Object).IsAssignableFrom(type))
				return AssetDatabase.LoadAssetAtPath((string)node, type);
			if (type == typeof(string))
				return (string)node;
			if (type.IsEnum)
				return Enum.ToObject(type, node.GetValue<long>());
			if (type == typeof(bool))
				return node.GetValue<bool>();
			if (type == typeof(float) || type == typeof(double))
			{
				double d = node.GetValueKind() == JsonValueKind.String ? double.Parse((string)node, CultureInfo.InvariantCulture) : node.GetValue<double>();
				return type == typeof(float) ? (object)(float)d : d;
			}
			if (type.IsPrimitive)
				return Convert.ChangeType(node.GetValue<decimal>(), type, CultureInfo.InvariantCulture);
			if (node is JsonArray array)
			{
				Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
				IList list = type.IsArray ? Array.CreateInstance(element, array.Count) : (IList)Activator.CreateInstance(type);
				for (int i = 0; i < array.Count; i++)
				{
					if (type.IsArray)
						list[i] = FromJson(array[i], element);
					else
						list.Add(FromJson(array[i], element));
				}
				return list;
			}
			object value = Activator.CreateInstance(type, true);
			ReadFields(value, type, (JsonObject)node);
			return value;
		}
	}
}
