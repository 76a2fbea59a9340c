// Stand-in for the Unity engine (the host program, which is not rebuilt): the serialized state of objects
// (public and [SerializeField] fields of serializable types, as Unity's serializer sees them).
// Instantiate copies it: references inside the copied hierarchy point at the copies, and event listeners
// added at run time are not copied. The scene loader fills what the program's start left empty, as a scene
// file would hold it: a project component gets the scene's one object of its type where there is one,
// else a new child GameObject named after the field and carrying the component, or an instance of the
// prefab that the start names for the type (UI widgets always a new one); an asset (material, texture,
// mesh, shader …) gets a new instance; strings, arrays, lists and serializable classes get empty values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    internal static class Serialization
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo Field(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Declared);
                if (f != null) return f;
            }
            throw new MissingFieldException(type.FullName, name);
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out FieldInfo[] found)) return found;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(Declared).Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                    && !f.IsNotSerialized && !f.IsInitOnly && Serializable(f.FieldType)));
            return fields[type] = list.ToArray();
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) return false;
            return t.IsValueType && t.Assembly == engine || t.IsSerializable && !t.FullName.StartsWith("System.");
        }

        // ----- copies -----

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject clone = Build(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return clone;
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, false) { m_IsActive = source.m_IsActive, layer = source.layer };
            map[source] = go;
            foreach (Component component in source.components)
            {
                Component copy = component is Transform ? go.transform : (Component)Activator.CreateInstance(component.GetType(), true);
                if (!(component is Transform)) { copy.m_GameObject = go; go.components.Add(copy); }
                map[component] = copy;
                pairs.Add((component, copy));
            }
            foreach (Transform child in source.transform.children)
            {
                Transform copy = Build(child.gameObject, map, pairs).transform;
                copy.m_Parent = go.transform;
                go.transform.children.Add(copy);
            }
            return go;
        }

        internal static Object Copy(Object original, Dictionary<Object, Object> map)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            copy.name = original.name;
            CopyFields(original, copy, map);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _: return value;
                case ValueType _: return value;
                case UnityEventBase _: return Activator.CreateInstance(value.GetType());
                case Array array:
                    Array arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                default:
                    object copy = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, copy, map);
                    return copy;
            }
        }

        // ----- what the scene left empty -----

        internal static void Fill(Component component, int depth)
        {
            if (component.GetType().Assembly != engine && depth <= 8) Fill(component, component, string.Empty, depth);
        }

        /// <summary>The fields of the component, or of a serializable class inside it (named by prefix).</summary>
        static void Fill(object target, Component owner, string prefix, int depth)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (f.DeclaringType.Assembly == engine) continue;
                object value = f.GetValue(target);
                if (typeof(Object).IsAssignableFrom(f.FieldType))
                {
                    if (!(value is Object o && o)) f.SetValue(target, Reference(owner, prefix + f.Name, f.FieldType, depth));
                }
                else if (value == null)
                    f.SetValue(target, value = Empty(f.FieldType));
                if (value != null && !f.FieldType.IsValueType && !(value is string) && !(value is IEnumerable) && !(value is UnityEventBase) && f.FieldType.Assembly != engine)
                    Fill(value, owner, prefix + f.Name + ".", depth);
            }
        }

        static Object Reference(Component owner, string field, Type type, int depth)
        {
            if (type == typeof(GameObject)) return Player.Child(owner.gameObject, field, typeof(Transform)).gameObject;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return type.IsAbstract ? null : ScriptableObject.CreateInstance(type);
            if (!typeof(Component).IsAssignableFrom(type))
                return type.Assembly == engine && !type.IsAbstract && type.GetConstructor(Declared & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
                    ? (Object)Activator.CreateInstance(type, true) : null;
            if (type.Assembly != engine && !typeof(UIBehaviour).IsAssignableFrom(type))
            {
                var found = Player.Components(true).Where(type.IsInstanceOfType).Take(2).ToList();
                if (found.Count == 1) return found[0];
            }
            Type concrete = type == typeof(Graphic) || type == typeof(MaskableGraphic) ? typeof(Image)
                : type == typeof(Selectable) ? typeof(Button)
                : type == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : type;
            if (concrete.IsAbstract || concrete == typeof(Component) || concrete == typeof(Behaviour) || concrete == typeof(MonoBehaviour)) return null;
            Component component = Player.Instance(owner.gameObject, field, concrete) ?? Player.Child(owner.gameObject, field, concrete);
            foreach (Component part in component.GetComponentsInChildren<Component>(true)) Fill(part, depth + 1);
            return component;
        }

        static object Empty(Type type)
        {
            if (type == typeof(string)) return string.Empty;
            if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
            return type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : null;
        }
    }
}
