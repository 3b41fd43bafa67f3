// Stand-in for HG (the game's general utilities: HG, HG.GeneralSerializer), written from this plugin's calls.
using System;
using System.Reflection;

namespace HG
{
    // A System.Type kept by its assembly-qualified name, as the game serializes it.
    [Serializable]
    public struct SerializableSystemType
    {
        public string typeName;

        public SerializableSystemType(Type type) { typeName = type?.AssemblyQualifiedName; }

        public static explicit operator Type(SerializableSystemType serializableSystemType) =>
            string.IsNullOrEmpty(serializableSystemType.typeName) ? null : Type.GetType(serializableSystemType.typeName, false);
    }
}

namespace HG.GeneralSerializer
{
    // A serialized field value: an object reference or a string, handed back as it was stored.
    [Serializable]
    public struct SerializedValue
    {
        public string stringValue;
        public UnityEngine.Object objectValue;

        public object GetValue(FieldInfo fieldInfo)
        {
            Type fieldType = fieldInfo?.FieldType;
            if (objectValue && (fieldType == null || fieldType.IsInstanceOfType(objectValue))) return objectValue;
            if (fieldType == typeof(string)) return stringValue;
            return fieldType != null && fieldType.IsValueType ? Activator.CreateInstance(fieldType) : null;
        }
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public struct SerializedFieldCollection
    {
        private SerializedField[] fields;
        public SerializedField[] serializedFields { get => fields ?? Array.Empty<SerializedField>(); set => fields = value; }
    }
}
