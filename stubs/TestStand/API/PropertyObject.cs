// Stand-in for TestStand's PropertyObject and PropertyObjectFile (NI's product): containers, numbers, strings, booleans
// and arrays. A lookup string names nested properties with dots ("_Layout.Sizes" is Sizes inside the container
// _Layout); PropOption_InsertIfMissing creates what is missing, without it a missing property is an error.
// A PropertyObjectFile keeps its Data in one file (written as XML whatever the format asked for).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyValueTypes
    {
        PropValType_Number = 0,
        PropValType_String = 1,
        PropValType_Boolean = 2,
        PropValType_Container = 3,
    }

    [Flags]
    public enum PropertyOptions
    {
        PropOption_NoOptions = 0,
        PropOption_InsertIfMissing = 0x1,
    }

    public enum WriteFileFormat
    {
        WriteFileFormat_Current = 0,
        WriteFileFormat_Ini = 1,
    }

    [DataContract(Namespace = "")]
    public class PropertyObject
    {
        [DataMember] private PropertyValueTypes type;
        [DataMember] private bool isArray;
        [DataMember] private object value;
        [DataMember] private List<string> names = new List<string>();
        [DataMember] private List<PropertyObject> subProperties = new List<PropertyObject>();
        [DataMember] private PropertyObject prototype;

        internal PropertyObject(PropertyValueTypes valueType, bool asArray)
        {
            type = valueType;
            isArray = asArray;
            if (!asArray)
                value = valueType == PropertyValueTypes.PropValType_Number ? 0.0 : valueType == PropertyValueTypes.PropValType_String ? "" : valueType == PropertyValueTypes.PropValType_Boolean ? (object)false : null;
        }

        public PropertyObject ArrayElementPrototype
        {
            get { return prototype; }
            set { prototype = value; }
        }

        // Returns the property the lookup string names, or null when it is missing and may not be inserted.
        private PropertyObject Find(string lookupString, int options, PropertyValueTypes typeIfMissing, PropertyObject replacement = null)
        {
            PropertyObject current = this;
            // Only dots separate names here, so an array index such as "Sizes[0]", which
            // TestStand's lookup strings accept, is taken by this stub as a plain property name.
            string[] names = lookupString.Split('.');
            for (int i = 0; i < names.Length && lookupString.Length > 0; i++)
            {
                bool last = i == names.Length - 1;
                int index = current.names.IndexOf(names[i]);
                if (index >= 0 && last && replacement != null)
                    current.subProperties[index] = replacement;
                if (index < 0)
                {
                    if ((options & (int)PropertyOptions.PropOption_InsertIfMissing) == 0)
                        return null;
                    current.names.Add(names[i]);
                    current.subProperties.Add(last && replacement != null ? replacement : new PropertyObject(last ? typeIfMissing : PropertyValueTypes.PropValType_Container, false));
                    index = current.names.Count - 1;
                }
                current = current.subProperties[index];
            }
            return current;
        }

        private PropertyObject Get(string lookupString, int options, PropertyValueTypes valueType)
        {
            PropertyObject property = Find(lookupString, options, valueType);
            if (property == null)
                throw new COMException("Unknown variable or property name '" + lookupString + "'.", (int)TSError.TS_Err_PropertyNotFound);
            if (property.type != valueType || property.isArray)
                throw new COMException("Unexpected type for '" + lookupString + "'.", (int)TSError.TS_Err_UnexpectedType);
            return property;
        }

        public bool Exists(string lookupString, int options)
        {
            return Find(lookupString, (int)PropertyOptions.PropOption_NoOptions, PropertyValueTypes.PropValType_Container) != null;
        }

        public void SetValNumber(string lookupString, int options, double newValue) { Get(lookupString, options, PropertyValueTypes.PropValType_Number).value = newValue; }
        public void SetValString(string lookupString, int options, string newValue) { Get(lookupString, options, PropertyValueTypes.PropValType_String).value = newValue; }
        public void SetValBoolean(string lookupString, int options, bool newValue) { Get(lookupString, options, PropertyValueTypes.PropValType_Boolean).value = newValue; }
        public double GetValNumber(string lookupString, int options) { return (double)Get(lookupString, options, PropertyValueTypes.PropValType_Number).value; }
        public string GetValString(string lookupString, int options) { return (string)Get(lookupString, options, PropertyValueTypes.PropValType_String).value; }
        public bool GetValBoolean(string lookupString, int options) { return (bool)Get(lookupString, options, PropertyValueTypes.PropValType_Boolean).value; }

        public PropertyObject GetPropertyObject(string lookupString, int options)
        {
            PropertyObject property = Find(lookupString, options, PropertyValueTypes.PropValType_Container);
            if (property == null)
                throw new COMException("Unknown variable or property name '" + lookupString + "'.", (int)TSError.TS_Err_PropertyNotFound);
            return property;
        }

        public void SetPropertyObject(string lookupString, int options, PropertyObject newValue)
        {
            if (Find(lookupString, options, newValue.type, newValue) == null)
                throw new COMException("Unknown variable or property name '" + lookupString + "'.", (int)TSError.TS_Err_PropertyNotFound);
        }

        public PropertyObject GetPropertyObjectByOffset(int arrayOffset, int options)
        {
            if (arrayOffset < 0 || arrayOffset >= subProperties.Count)
                throw new COMException("Array index out of bounds: " + arrayOffset + ".", (int)TSError.TS_Err_ArrayIndexOutOfBounds);
            return subProperties[arrayOffset];
        }

        public int GetNumElements()
        {
            return isArray ? subProperties.Count : 0;
        }

        public void SetNumElements(int numElements, int options)
        {
            while (subProperties.Count > numElements)
                subProperties.RemoveAt(subProperties.Count - 1);
            while (subProperties.Count < numElements)
            {
                subProperties.Add(prototype != null ? PropertyObjectFile.Copy(prototype) : new PropertyObject(type, false));
                names.Add("");
            }
        }
    }

    public class PropertyObjectFile
    {
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(PropertyObject));
        private readonly string path;

        // Reads the file at path, or starts with an empty container when there is none.
        public PropertyObjectFile(string path)
        {
            this.path = path;
            if (File.Exists(path))
                using (FileStream stream = File.OpenRead(path))
                    Data = (PropertyObject)serializer.ReadObject(stream);
            else
                Data = new PropertyObject(PropertyValueTypes.PropValType_Container, false);
        }

        public PropertyObject Data { get; private set; }

        public void WriteFile(WriteFileFormat format)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream stream = File.Create(path))
                serializer.WriteObject(stream, Data);
        }

        internal static PropertyObject Copy(PropertyObject property)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, property);
                stream.Position = 0;
                return (PropertyObject)serializer.ReadObject(stream);
            }
        }
    }
}
