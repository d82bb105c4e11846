// Stand-in for UnityEngine and UnityEngine.UI, which can't be had here: a plain object model with
// only what the plug-in, the example and the tests use. Components live on GameObjects; an active
// GameObject wakes a new component (Awake, then Start); a prefab is a GameObject made inactive
// before its components are added, and Instantiate makes an active, woken copy of it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object
	{
		public string name;
		internal bool m_destroyed;

		public static implicit operator bool(Object obj) => obj != null && !obj.m_destroyed;

		/// <summary>
		/// Copies the original's components with their field values; a field that pointed at the
		/// original or one of its components points at the copy's.
		/// </summary>
		public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
		{
			GameObject copy = new GameObject(original.name);
			copy.transform.position = position;
			copy.transform.localScale = original.transform.localScale;
			Dictionary<object, object> copies = new() { { original, copy }, { original.transform, copy.transform } };
			foreach (Component component in original.m_components)
			{
				Component clone = (Component)component.MemberwiseClone();
				clone.gameObject = copy;
				copies[component] = clone;
				copy.m_components.Add(clone);
			}
			foreach (Component clone in copy.m_components)
				for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
					foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (field.GetValue(clone) is { } value && copies.TryGetValue(value, out object mapped))
							field.SetValue(clone, mapped);
			foreach (Component clone in copy.m_components.ToArray())
				clone.SendMessage("Awake");
			foreach (Component clone in copy.m_components.ToArray())
				clone.SendMessage("Start");
			return copy;
		}

		public static void Destroy(Object obj)
		{
			if (obj is GameObject gameObject)
			{
				foreach (Component component in gameObject.m_components.ToArray())
					Destroy(component);
				gameObject.m_destroyed = true;
			}
			else if (obj is Component component)
			{
				component.SendMessage("OnDestroy");
				component.gameObject.m_components.Remove(component);
				component.m_destroyed = true;
			}
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> m_components = new();
		private bool m_active = true;
		public readonly Transform transform;

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new Transform { gameObject = this };
		}

		public bool activeSelf => m_active;

		public void SetActive(bool value) => m_active = value;

		public T AddComponent<T>() where T : Component, new()
		{
			T component = new T { gameObject = this };
			m_components.Add(component);
			if (m_active)
			{
				component.SendMessage("Awake");
				component.SendMessage("Start");
			}
			return component;
		}

		public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
	}

	public class Component : Object
	{
		public GameObject gameObject;

		public Transform transform => gameObject.transform;

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		/// <summary>Calls the component's own method of that name, public or not, if it has one.</summary>
		internal void SendMessage(string methodName)
		{
			for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
			{
				MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (method == null) continue;
				try
				{
					method.Invoke(this, null);
				}
				catch (TargetInvocationException e) when (e.InnerException != null)
				{
					throw e.InnerException;
				}
				return;
			}
		}
	}

	public class MonoBehaviour : Component
	{
	}

	public class Transform : Component
	{
		public Vector3 position;
		public Vector3 localScale = new(1, 1, 1);
	}

	public class RectTransform : Transform
	{
	}

	public class Renderer : Component
	{
		private Material[] m_sharedMaterials = { new Material() };

		/// <summary>A copy of the array, as in Unity: a change shows only once it is set back.</summary>
		public Material[] sharedMaterials
		{
			get => (Material[])m_sharedMaterials.Clone();
			set => m_sharedMaterials = value;
		}
	}

	public class Material : Object
	{
		private readonly Dictionary<string, float> m_floats = new();

		public Material()
		{
		}

		public Material(Material source)
		{
			m_floats = new Dictionary<string, float>(source.m_floats);
		}

		public void SetFloat(string propertyName, float value) => m_floats[propertyName] = value;

		public float GetFloat(string propertyName) => m_floats.TryGetValue(propertyName, out float value) ? value : 0f;
	}

	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	}

	public struct Quaternion
	{
		public static Quaternion identity => new();
	}

	public static class Random
	{
		private static readonly System.Random s_random = new();

		/// <summary>A random point inside the circle of radius 1.</summary>
		public static Vector2 insideUnitCircle
		{
			get
			{
				Vector2 point;
				do
				{
					point = new Vector2((float)(s_random.NextDouble() * 2 - 1), (float)(s_random.NextDouble() * 2 - 1));
				} while (point.x * point.x + point.y * point.y > 1);
				return point;
			}
		}
	}

	public static class Mathf
	{
		public static float Log(float f) => (float)Math.Log(f);
	}

	public static class Debug
	{
		public static void LogWarning(object message) => Console.WriteLine(message);
	}
}

namespace UnityEngine.UI
{
	public class Text : MonoBehaviour
	{
		public string text = "";
		public int resizeTextMaxSize;
		public int resizeTextMinSize;
	}
}
