using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TabsBannerlord.Core.Serialization
{
    /// <summary>
    /// The one serializer the save formats share. Walks public instance fields and public read/write
    /// properties, skipping [NotSaved] and [NonSerialized] members, emits the value model, and rebuilds
    /// objects through their parameterless constructor, refilling collections the constructor already
    /// created in place.
    /// </summary>
    public sealed class JsonSerializer
    {
        /// <summary>
        /// Each access builds a new instance, so Warnings are never shared between callers.
        /// </summary>
        public static JsonSerializer Default { get { return new JsonSerializer(); } }
        /// <summary>One cached member list per type.</summary>
        private static readonly Dictionary<Type, List<Member>> MemberCache =
            new Dictionary<Type, List<Member>>();
        private static readonly Dictionary<string, Type> AliasToType =
            new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<Type, string> TypeToAlias = new Dictionary<Type, string>();
        /// <summary>
        /// Guards the alias maps and MemberCache alike.
        /// </summary>
        private static readonly object Lock = new object();
        private static bool _aliasesScanned;
        private sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        /// <summary>Unknown members are ignored with a warning.</summary>
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// When false, unknown keys in the input are dropped without a warning.
        /// </summary>
        public bool CollectUnknownMemberWarnings = true;

        public static string Serialize(object value, bool indented = true)
        {
            // The declared type is the runtime type, so the root object never carries a $type tag.
            return new JsonSerializer().ToNode(value, value != null ? value.GetType() : typeof(object)).ToJson(indented);
        }

        public static T Deserialize<T>(string json)
        {
            // Warnings gathered by this private instance are not returned to the caller.
            return (T)new JsonSerializer().FromNode(JsonParser.Parse(json), typeof(T), "$");
        }

        public T FromJson<T>(JsonNode node) { return (T)FromNode(node, typeof(T), "$"); }

        // ---------------- alias registration ----------------

        private static void EnsureAliases()
        {
            if (_aliasesScanned) return;
            lock (Lock)
            {
                // Checked again under the lock so the assembly is scanned only once.
                if (_aliasesScanned) return;
                foreach (Type type in typeof(JsonSerializer).Assembly.GetTypes())
                {
                    SaveTypeAttribute alias = type.GetCustomAttribute<SaveTypeAttribute>();
                    if (alias == null) continue;
                    // Two [SaveType] attributes with the same alias are an error; RegisterAlias
                    // instead overwrites.
                    if (AliasToType.ContainsKey(alias.Alias))
                        throw new InvalidOperationException("Duplicate save type alias " + alias.Alias);
                    AliasToType[alias.Alias] = type;
                    TypeToAlias[type] = alias.Alias;
                }
                _aliasesScanned = true;
            }
        }

        public static void RegisterAlias(string alias, Type type)
        {
            // Scans first, so an attribute alias found later cannot replace this registration.
            EnsureAliases();
            lock (Lock) { AliasToType[alias] = type; TypeToAlias[type] = alias; }
        }

        // ---------------- serialisation ----------------

        public JsonNode ToNode(object value, Type declared)
        {
            if (value == null) return JsonNull.Instance;
            Type t = value.GetType();
            var custom = value as IJsonCustom;
            // Tested before the primitive and collection cases, so a custom type owns its whole
            // format and never gets a $type tag.
            if (custom != null) return custom.ToJson(this);
            if (t == typeof(string)) return new JsonString((string)value);
            if (t == typeof(bool)) return (bool)value ? (JsonNode)JsonBool.True : JsonBool.False;
            if (t == typeof(int)) return new JsonNumber((int)value);
            if (t == typeof(long)) return new JsonNumber((long)value);
            if (t == typeof(short)) return new JsonNumber((short)value);
            if (t == typeof(byte)) return new JsonNumber((byte)value);
            if (t == typeof(uint)) return new JsonNumber((uint)value);
            // Written as decimal text and read back with ulong.Parse, keeping the full unsigned
            // 64-bit range; both sides must change together.
            if (t == typeof(ulong)) return new JsonString(((ulong)value).ToString(CultureInfo.InvariantCulture));
            if (t == typeof(double)) return new JsonNumber((double)value);
            if (t == typeof(float)) return new JsonNumber((float)value);
            // Written as invariant text, as ulong is, so no digit, character or time kind is lost.
            if (t == typeof(decimal)) return new JsonString(((decimal)value).ToString(CultureInfo.InvariantCulture));
            if (t == typeof(char) || t == typeof(Guid)) return new JsonString(value.ToString());
            if (t == typeof(DateTime)) return new JsonString(((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            // Written by name, so renaming an enum member makes older saves fail to load.
            if (t.IsEnum) return new JsonString(value.ToString());

            // Must come before the IEnumerable case, because dictionaries are enumerable too.
            var dict = value as IDictionary;
            if (dict != null)
            {
                // Key order is independent of the input's history: ordinal order on the
                // canonical string form.
                Type valueType = DictionaryValueType(t);
                var o = new JsonObject();
                var keys = new List<object>();
                foreach (object k in dict.Keys) keys.Add(k);
                // Sorted on the written key text, so int keys 9 and 10 come out as "10" then "9".
                keys.Sort((a, b) => string.CompareOrdinal(KeyToString(a), KeyToString(b)));
                // The dictionary's value type is passed as the declared type, so a subtype value
                // is tagged with its alias.
                foreach (object k in keys) o[KeyToString(k)] = ToNode(dict[k], valueType);
                return o;
            }
            var list = value as IEnumerable;
            if (list != null && !(value is string))
            {
                Type element = EnumerableElementType(t);
                var a = new JsonArray();
                foreach (object item in list) a.Add(ToNode(item, element));
                return a;
            }
            var obj = new JsonObject();
            // A value stored under a different declared type writes its alias first,
            // so the load side reads it before the members.
            if (declared != null && t != declared && !declared.IsValueType)
            {
                EnsureAliases();
                string alias;
                if (!TypeToAlias.TryGetValue(t, out alias))
                    throw new JsonException("Type " + t.FullName + " is stored polymorphically as " + declared.Name + " but has no [SaveType] alias");
                obj["$type"] = new JsonString(alias);
            }
            foreach (Member m in GetMembers(t))
                obj[m.Name] = ToNode(m.Get(value), m.Type);
            return obj;
        }

        private static string KeyToString(object k)
        {
            // Formatted with the invariant culture so 1.5 is always written "1.5"; the load side
            // converts with the invariant culture too.
            if (k is string) return (string)k;
            var f = k as IFormattable;
            return f != null ? f.ToString(null, CultureInfo.InvariantCulture) : k.ToString();
        }

        // ---------------- deserialisation ----------------

        public object FromNode(JsonNode node, Type t, string path = "$")
        {
            if (node == null || node.IsNull)
            {
                // Null is accepted for reference types and Nullable<T>; a plain value type fails
                // with the path.
                if (t.IsValueType && Nullable.GetUnderlyingType(t) == null)
                    throw new JsonException(path + ": null for value type " + t.Name);
                return null;
            }
            Type ut = Nullable.GetUnderlyingType(t);
            if (ut != null) t = ut;

            if (typeof(IJsonCustom).IsAssignableFrom(t))
            {
                // nonPublic is true, so a private parameterless constructor is enough.
                var c = (IJsonCustom)Activator.CreateInstance(t, true);
                c.FromJson(node, this);
                return c;
            }
            if (t == typeof(string)) return node.AsString;
            if (t == typeof(bool)) return node.AsBool;
            if (t == typeof(int)) return node.AsInt;
            if (t == typeof(long)) return node.AsLong;
            // Checked casts throw OverflowException on out-of-range input; 300 read as a byte
            // fails instead of wrapping to 44.
            if (t == typeof(short)) return checked((short)node.AsLong);
            if (t == typeof(byte)) return checked((byte)node.AsLong);
            if (t == typeof(uint)) return checked((uint)node.AsLong);
            if (t == typeof(ulong)) return ulong.Parse(node.AsString, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return node.AsDouble;
            if (t == typeof(float)) return (float)node.AsDouble;
            if (t == typeof(decimal)) return decimal.Parse(node.AsString, CultureInfo.InvariantCulture);
            if (t == typeof(char)) return char.Parse(node.AsString);
            if (t == typeof(Guid)) return Guid.Parse(node.AsString);
            if (t == typeof(DateTime)) return DateTime.Parse(node.AsString, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t.IsEnum)
            {
                string name = node.AsString;
                // A numeric string is also accepted by Enum.Parse, even when it matches no defined
                // member.
                try { return Enum.Parse(t, name); }
                catch (ArgumentException) { throw new JsonException(path + ": unknown " + t.Name + " value '" + name + "'"); }
            }
            if (t == typeof(object)) throw new JsonException(path + ": cannot deserialize untyped object");

            if (t.IsArray)
            {
                Type element = t.GetElementType();
                JsonArray arr = node.AsArray;
                // Arrays are always rebuilt, never refilled in place.
                Array a = Array.CreateInstance(element, arr.Count);
                for (int i = 0; i < arr.Count; i++) a.SetValue(FromNode(arr[i], element, path + "[" + i + "]"), i);
                return a;
            }
            if (typeof(IDictionary).IsAssignableFrom(t))
            {
                // Requires a public parameterless constructor. Keys are converted from text; two
                // texts that convert to the same key, such as "1" and "01" for int, leave the
                // later value.
                var dict = (IDictionary)Activator.CreateInstance(t);
                Type keyType = DictionaryKeyType(t);
                Type valueType = DictionaryValueType(t);
                JsonObject o = node.AsObject;
                foreach (string key in o.Keys)
                {
                    object k = keyType == typeof(string) ? key
                        : (keyType.IsEnum ? Enum.Parse(keyType, key)
                        : Convert.ChangeType(key, keyType, CultureInfo.InvariantCulture));
                    dict[k] = FromNode(o[key], valueType, path + "." + key);
                }
                return dict;
            }
            if (IsCollection(t))
            {
                Type element = EnumerableElementType(t);
                object coll = Activator.CreateInstance(t);
                MethodInfo add = t.GetMethod("Add", new Type[] { element });
                JsonArray arr = node.AsArray;
                for (int i = 0; i < arr.Count; i++)
                    add.Invoke(coll, new object[] { FromNode(arr[i], element, path + "[" + i + "]") });
                return coll;
            }

            JsonObject obj = node.AsObject;
            Type actual = t;
            string declaredAlias = obj.GetString("$type", null);
            if (declaredAlias != null)
            {
                EnsureAliases();
                if (!AliasToType.TryGetValue(declaredAlias, out actual))
                    throw new JsonException(path + ": unknown $type '" + declaredAlias + "'");
                // The alias has to name the declared type or a subtype of it.
                if (!t.IsAssignableFrom(actual))
                    throw new JsonException(path + ": $type '" + declaredAlias + "' is not a " + t.Name);
            }
            if (actual.IsAbstract || actual.IsInterface)
                throw new JsonException(path + ": abstract type " + actual.Name + " needs $type");
            object target = Activator.CreateInstance(actual, true);
            var members = GetMembers(actual);
            foreach (Member m in members)
            {
                JsonNode child;
                // A member missing from the input keeps the value set by the constructor or
                // initializer.
                if (!obj.TryGet(m.Name, out child)) continue;
                object existing = (child == null || child.IsNull) ? null : m.Get(target);
                // A collection created by the constructor is refilled so that its instance, and
                // any comparer it was built with, survive; arrays and IJsonCustom values are
                // replaced.
                if (existing != null && !(existing is IJsonCustom) && !existing.GetType().IsArray && TryPopulate(existing, child, path + "." + m.Name))
                    continue;
                m.Set(target, FromNode(child, m.Type, path + "." + m.Name));
            }
            if (CollectUnknownMemberWarnings)
                foreach (string key in obj.Keys)
                {
                    // The type tag is consumed above and is not a member.
                    if (key == "$type") continue;
                    bool known = false;
                    foreach (Member m in members) if (m.Name == key) { known = true; break; }
                    if (!known) Warnings.Add(path + ": ignored unknown member '" + key + "' on " + actual.Name);
                }
            return target;
        }

        /// <summary>
        /// Refills an object the constructor already created, in place: an IDictionary with string
        /// keys is cleared and refilled, a generic collection with Clear and Add is cleared and
        /// refilled. Returns false when the object cannot be refilled, so the caller assigns a fresh
        /// object instead.
        /// </summary>
        private bool TryPopulate(object existing, JsonNode node, string path)
        {
            var dict = existing as IDictionary;
            if (dict != null)
            {
                Type keyType = DictionaryKeyType(existing.GetType());
                // Non-string keys would need conversion, so such a dictionary is replaced with a
                // fresh one instead.
                if (keyType != typeof(string)) return false;
                Type valueType = DictionaryValueType(existing.GetType());
                // Entries seeded by the constructor are dropped; the saved contents replace them
                // completely.
                dict.Clear();
                JsonObject o = node.AsObject;
                foreach (string key in o.Keys) dict[key] = FromNode(o[key], valueType, path + "." + key);
                return true;
            }
            Type t = existing.GetType();
            if (t.IsGenericType && IsCollection(t))
            {
                Type element = EnumerableElementType(t);
                var clear = t.GetMethod("Clear", Type.EmptyTypes);
                var add = t.GetMethod("Add", new Type[] { element });
                if (clear == null || add == null) return false;
                clear.Invoke(existing, null);
                JsonArray arr = node.AsArray;
                for (int i = 0; i < arr.Count; i++)
                    add.Invoke(existing, new object[] { FromNode(arr[i], element, path + "[" + i + "]") });
                return true;
            }
            return false;
        }

        private static bool IsCollection(Type t)
        {
            foreach (Type i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)) return true;
            return false;
        }

        private static Type DictionaryValueType(Type t)
        {
            // Walks base types so that a class deriving from Dictionary<string, int> yields int; a
            // non-generic dictionary yields object.
            for (Type cur = t; cur != null; cur = cur.BaseType)
                if (cur.IsGenericType && cur.GetGenericArguments().Length == 2) return cur.GetGenericArguments()[1];
            return typeof(object);
        }

        private static Type DictionaryKeyType(Type t)
        {
            foreach (Type i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)) return i.GetGenericArguments()[0];
            return typeof(string);
        }

        private static Type EnumerableElementType(Type t)
        {
            if (t.IsArray) return t.GetElementType();
            foreach (Type i in t.GetInterfaces())
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return i.GetGenericArguments()[0];
            return typeof(object);
        }

        /// <summary>Member list, cached per type on the first use: base-most members first, declaration
        /// order at each level, properties after fields.</summary>
        private static List<Member> GetMembers(Type t)
        {
            // The whole build runs under the lock, so each type's list is built once and then
            // shared by every instance; callers must not modify it.
            lock (Lock)
            {
            List<Member> cached;
            if (MemberCache.TryGetValue(t, out cached)) return cached;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            var raw = new List<KeyValuePair<int, Member>>();
            foreach (FieldInfo f in t.GetFields(flags))
            {
                // Read-only fields are skipped. [NonSerialized] is tested only on fields because
                // that attribute can only be applied to fields.
                if (f.IsInitOnly || f.IsDefined(typeof(NotSavedAttribute)) || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                FieldInfo fi = f;
                raw.Add(new KeyValuePair<int, Member>(fi.MetadataToken, new Member
                {
                    Name = fi.Name, Type = fi.FieldType,
                    Get = fi.GetValue, Set = fi.SetValue,
                }));
            }
            foreach (PropertyInfo p in t.GetProperties(flags))
            {
                if (p.GetIndexParameters().Length != 0 || p.IsDefined(typeof(NotSavedAttribute))) continue;
                MethodInfo get = p.GetGetMethod();
                MethodInfo set = p.GetSetMethod();
                // A property is saved only if it has both a public getter and a public setter.
                if (get == null || set == null) continue;
                PropertyInfo pi = p;
                raw.Add(new KeyValuePair<int, Member>(pi.MetadataToken, new Member
                {
                    Name = pi.Name, Type = pi.PropertyType,
                    Get = o => pi.GetValue(o, null), Set = (o, v) => pi.SetValue(o, v, null),
                }));
            }
            // Base classes first. Stable by metadata token within a level.
            var result = raw.OrderBy(x => Depth(t, x.Value.Name)).ThenBy(x => x.Key).Select(x => x.Value).ToList();
            // Field tokens (table 0x04) sort below property tokens (table 0x17), which is why
            // fields come before properties at each level.
            MemberCache[t] = result;
            return result;
            }
        }

        /// <summary>
        /// Returns the position, counted from the base-most class below object, of the first class
        /// that declares the member. For B : A, a member declared on A gives 0 and one on B gives
        /// 1.
        /// </summary>
        private static int Depth(Type t, string memberName)
        {
            int depth = 0;
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType) chain.Add(c);
            chain.Reverse();
            foreach (Type c in chain) { if (c.GetMember(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Length != 0) return depth; depth++; }
            return depth;
        }

        /// <summary>Deep copy through the value model.</summary>
        public static T Clone<T>(T value) where T : class
        {
            var s = new JsonSerializer();
            // Tagging follows T, so a subtype clone needs an alias. Members marked [NotSaved] end
            // up with their constructor values in the copy.
            JsonNode node = s.ToNode(value, typeof(T));
            return (T)s.FromNode(node, typeof(T), "$");
        }
    }
}
