// Part of the FishNet stand-in: the values of a network object's SyncVars as the server spawns it,
// written in a fixed order (each NetworkBehaviour on the object, its SyncVar fields by name) and set
// on the client's copy. Later changes are not sent.
using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    internal static class SyncVarValues
    {
        internal static void Write(Writer writer, NetworkObject networkObject)
        {
            foreach (NetworkBehaviour behaviour in networkObject.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                foreach (FieldInfo field in FieldsOf(behaviour.GetType()))
                {
                    object syncVar = field.GetValue(behaviour);
                    PropertyInfo value = field.FieldType.GetProperty("Value");
                    BoxedValues.Write(writer, value.PropertyType, syncVar == null ? null : value.GetValue(syncVar));
                }
            }
        }

        internal static void Read(Reader reader, NetworkObject networkObject)
        {
            foreach (NetworkBehaviour behaviour in networkObject.GetComponentsInChildren<NetworkBehaviour>(true))
            {
                foreach (FieldInfo field in FieldsOf(behaviour.GetType()))
                {
                    PropertyInfo value = field.FieldType.GetProperty("Value");
                    object read = BoxedValues.Read(reader, value.PropertyType);
                    object syncVar = field.GetValue(behaviour);
                    if (syncVar != null) value.SetValue(syncVar, read);
                }
            }
        }

        private static List<FieldInfo> FieldsOf(Type type)
        {
            var fields = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(SyncVar<>)) fields.Add(field);
                }
            }
            fields.Sort((a, b) => string.CompareOrdinal(a.DeclaringType.FullName + "." + a.Name, b.DeclaringType.FullName + "." + b.Name));
            return fields;
        }
    }
}
