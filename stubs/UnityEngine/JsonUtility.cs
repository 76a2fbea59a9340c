// Stand-in for the Unity engine (the host program, which is not rebuilt): JsonUtility, handed on to
// Newtonsoft.Json with Unity's rules (public or [SerializeField] fields, no properties, no [NonSerialized]).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        class FieldsOnly : DefaultContractResolver
        {
            /// <summary>
            /// Private fields declared in a base class are not returned by this GetFields call, so
            /// an inherited private [SerializeField] field is skipped here, while Unity serializes
            /// it.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type type) =>
                type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized)
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = property.Writable = true;
                return property;
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, settings);
        public static object FromJson(string json, Type type) => JsonConvert.DeserializeObject(json, type, settings);
        public static void FromJsonOverwrite(string json, object target) => JsonConvert.PopulateObject(json, target, settings);
    }
}
