using System;
using System.CodeDom;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;

namespace Atlas.Service.Contracts.Serialization
{
    // Puts enum values on the wire as their names and turns the names back into enum values. A name travels in a
    // data contract of its own, since the serializer hands no built-in type, such as a string, back to a surrogate.
    public class StringifiedEnumDataContractSurrogate : IDataContractSurrogate
    {
        private readonly bool _ignoreCase;

        public StringifiedEnumDataContractSurrogate(bool ignoreCase)
        {
            _ignoreCase = ignoreCase;
        }

        public Type GetDataContractType(Type type)
        {
            // Every enum type maps to this one contract, so a member declared as an enum carries a
            // name element rather than a number.
            return type.IsEnum ? typeof(StringifiedEnum) : type;
        }

        public object GetObjectToSerialize(object obj, Type targetType)
        {
            // ToString gives comma-separated names for a flags combination and the number for an
            // undefined value. Enum.Parse accepts both, so they read back.
            return obj is Enum ? new StringifiedEnum { Name = obj.ToString() } : obj;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            var stringified = obj as StringifiedEnum;
            // Enum.Parse throws on a name the target enum lacks. With _ignoreCase, "error" reads
            // back as Error.
            return stringified != null ? Enum.Parse(targetType, stringified.Name, _ignoreCase) : obj;
        }

        /// <summary>
        /// Schema export and import stay unchanged, so these members return nothing or pass the
        /// input through.
        /// </summary>
        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            return null;
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            return null;
        }

        public void GetKnownCustomDataTypes(Collection<Type> customDataTypes)
        {
        }

        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {
            return null;
        }

        public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit)
        {
            return typeDeclaration;
        }

        [DataContract]
        private class StringifiedEnum
        {
            [DataMember]
            public String Name;
        }
    }
}
