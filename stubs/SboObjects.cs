// Stand-in for the maker's framework business-object layer (Fensanix.Foundation.Data.Sbo.*): the
// attributes that map classes to tables, convertors, providers, and SAP's metadata tables
// (user fields, user tables, user-defined objects) kept in the stand-in company database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Fensanix.Foundation.Collections;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;

namespace Fensanix.Foundation.Data.Sbo.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SboColumnDefinitionAttribute : Attribute
    {
        public SboColumnDefinitionAttribute(string name) { Name = name; }

        public SboColumnDefinitionAttribute(string name, string description, SboFieldType type) : this(name)
        {
            Description = description;
            Type = type;
        }

        public SboColumnDefinitionAttribute(string name, string description, SboFieldType type, int size, SboFieldSubType subType)
            : this(name, description, type)
        {
            Size = size;
            SubType = subType;
        }

        public string Name { get; }
        public string Description { get; }
        public SboFieldType Type { get; }
        public int Size { get; } = 254;
        public SboFieldSubType SubType { get; }
        public Type SboBOColumnConverterType { get; set; }
        public bool IsMandatory { get; set; }
        public bool CanBeNull { get; set; } = true;
        public bool CanBeUpdated { get; set; } = true;
        public bool IsUserField { get; set; } = true;
        public string DefaultValue { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboTableDefinitionAttribute : Attribute
    {
        public SboTableDefinitionAttribute(string name) { Name = name; }

        public SboTableDefinitionAttribute(string name, string description, SboUserTableType tableType) : this(name)
        {
            Description = description;
            TableType = tableType;
        }

        public string Name { get; }
        public string Description { get; }
        public SboUserTableType TableType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboUserDefinedObjectAttribute : Attribute
    {
        public SboUserDefinedObjectAttribute(string tableName, string name)
        {
            TableName = tableName;
            Name = name;
        }

        public string TableName { get; }
        public string Name { get; }
        public bool CanCreateDefaultForm { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SboUserDefinedObjectFieldAttribute : Attribute
    {
        public SboUserDefinedObjectFieldAttribute(bool canFind, bool inDefaultForm)
        {
            CanFind = canFind;
            InDefaultForm = inDefaultForm;
        }

        public bool CanFind { get; }
        public bool InDefaultForm { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboObjectTypeAttribute : Attribute
    {
        public SboObjectTypeAttribute(string objectType) { ObjectType = objectType; }

        public string ObjectType { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboBusinessObjectAttribute : Attribute
    {
        public SboBusinessObjectAttribute(Type providerType, bool hasInternalKey)
        {
            ProviderType = providerType;
            HasInternalKey = hasInternalKey;
        }

        public Type ProviderType { get; }
        public bool HasInternalKey { get; }
        public int PmxBoStyleVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SboCertificationDocGenColumnDescrAttribute : Attribute
    {
        public SboCertificationDocGenColumnDescrAttribute(Type columnsType) { ColumnsType = columnsType; }

        public Type ColumnsType { get; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions
{
    /// <summary>SAP's field types, stored in CUFD.TypeID as SAP's letters.</summary>
    public enum SboFieldType { Alpha }

    /// <summary>
    /// Only None is defined here. SAP Business One also has field subtypes such as address, phone,
    /// price, quantity and percentage.
    /// </summary>
    public enum SboFieldSubType { None }

    /// <summary>
    /// Only master data is defined here. SAP Business One's user tables can also be document,
    /// document lines, master data lines or no-object tables.
    /// </summary>
    public enum SboUserTableType { Master }

    /// <summary>SAP's object type numbers.</summary>
    public enum SboObjectType { Order = 17 }

    public enum SboLinkDocumentType { Order = 17 }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions.Tables
{
    /// <summary>The columns of a master-data user table (Code, Name).</summary>
    public class SboUserTableMasterDataColumns
    {
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects
{
    public enum PmxDocumentStatus { Open, Closed, InProgress }

    /// <summary>A business object; in the real host it holds SAP's COM objects, released on Dispose.</summary>
    public abstract class PmxBusinessObject : IDisposable
    {
        public virtual void Dispose() { }
    }
}

namespace Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors
{
    using Fensanix.Foundation.Data.Sbo.BusinessObjects;

    /// <summary>Converts a property value to and from its database value.</summary>
    public interface ISboColumnConvertor
    {
        object ToDatabase(object value);
        object FromDatabase(object value);
    }

    public class SboBooleanConvertor : ISboColumnConvertor
    {
        public object ToDatabase(object value) => (bool)value ? "Y" : "N";

        public object FromDatabase(object value) => (value as string) == "Y";
    }

    /// <summary>Stores a PmxDocumentStatus as SAP's status letter.</summary>
    public class PmxDocumentStatusConvertor : ISboColumnConvertor
    {
        private static readonly Dictionary<PmxDocumentStatus, string> s_letters = new Dictionary<PmxDocumentStatus, string>
        {
            { PmxDocumentStatus.Open, "O" }, { PmxDocumentStatus.Closed, "C" }, { PmxDocumentStatus.InProgress, "I" },
        };

        public object ToDatabase(object value) => s_letters[(PmxDocumentStatus)value];

        public object FromDatabase(object value) => s_letters.First(l => l.Value == (string)value).Key;
    }
}

namespace Fensanix.Foundation.Data.Sbo.DataObjects
{
    /// <summary>A reference to a document: its object type and DocEntry.</summary>
    public class DocumentRef
    {
        public DocumentRef(SboObjectType objectType, int docEntry)
        {
            ObjectType = objectType;
            DocEntry = docEntry;
        }

        public SboObjectType ObjectType { get; }
        public int DocEntry { get; }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers
{
    using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;

    public class SboProvider
    {
        public PmxDbConnection Connection { get; set; }
    }

    /// <summary>Adds or updates SAP user fields (CUFD) and their columns.</summary>
    public class SboUserFieldMDProvider : SboProvider
    {
        public SboUserFieldMDProvider(PmxDbConnection connection) { Connection = connection; }

        public void AddUpdateUserfield(string tableName, SboColumnDefinitionAttribute definition)
        {
            var column = "U_" + definition.Name;
            if (!Connection.Query("PRAGMA table_info(\"" + tableName + "\")").Rows.Cast<DataRow>().Any(r => (string)r["name"] == column))
            {
                Connection.Execute(string.Format("ALTER TABLE \"{0}\" ADD COLUMN \"{1}\" NVARCHAR({2}){3}{4}", tableName, column, definition.Size,
                    definition.CanBeNull ? "" : " NOT NULL",
                    definition.DefaultValue == null ? "" : " DEFAULT '" + definition.DefaultValue.Replace("'", "''") + "'"));
            }
            // TypeID is always written as "A", whatever definition.Type holds, and EditType is
            // always blank, whatever SubType holds. Because Alpha and None are the only members
            // defined here, this matches SAP's letter for alphanumeric fields with no subtype. The
            // NotNull column takes IsMandatory, while CanBeNull only decides the NOT NULL clause
            // above.
            Connection.Execute("INSERT OR REPLACE INTO CUFD (TableID, AliasID, Descr, TypeID, EditSize, EditType, \"NotNull\", Dflt) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                tableName, definition.Name, definition.Description, "A", definition.Size, "",
                definition.IsMandatory ? "Y" : "N", definition.DefaultValue);
        }
    }

    public class PmxParameterValue
    {
        public PmxParameterValue(string convertorCode, string value)
        {
            ConvertorCode = convertorCode;
            Value = value;
        }

        public string ConvertorCode { get; }
        public string Value { get; }
    }

    /// <summary>Reads the parameter values of the extensions (PMX_EXPA).</summary>
    public class PmxParameterValueProvider : SboProvider
    {
        public PmxParameterValueProvider(PmxDbConnection connection) { Connection = connection; }

        /// <summary>The values of a parameter group; a parameter without value takes its default when useDefaultValues,
        /// and the key is the parameter's own code when keyByParameterCode (else its full code).</summary>
        public PmxDictionary<string, PmxParameterValue> GetParameterValuesAsDictionary(string parameterGroupCode, bool useDefaultValues, bool keyByParameterCode)
        {
            var values = new PmxDictionary<string, PmxParameterValue>();
            foreach (DataRow row in Connection.Query(
                "SELECT p.Code, p.ParameterCode, p.ConvertorCode, p.DefaultValue, p.Value FROM PMX_EXPA p JOIN PMX_EXTE e ON e.Code = p.ExtensionCode WHERE e.ParameterGroupCode = @p0 ORDER BY p.Sequence, p.Code",
                parameterGroupCode).Rows)
            {
                var value = row["Value"] as string ?? (useDefaultValues ? row["DefaultValue"] as string : null);
                values[(string)row[keyByParameterCode ? "ParameterCode" : "Code"]] = new PmxParameterValue(row["ConvertorCode"] as string, value);
            }
            return values;
        }

        /// <summary>The value of a parameter through its convertor; CONVSTR and CONVPW hold text.</summary>
        public static T GetParameterValue<T>(Dictionary<string, PmxParameterValue> parameters, string code)
        {
            PmxParameterValue parameter;
            if (!parameters.TryGetValue(code, out parameter) || parameter.Value == null) return default(T);
            if (parameter.ConvertorCode != "CONVSTR" && parameter.ConvertorCode != "CONVPW")
                throw new NotSupportedException("Parameter convertor " + parameter.ConvertorCode);
            return (T)Convert.ChangeType(parameter.Value, typeof(T));
        }
    }
}

namespace Fensanix.Foundation.Data.Sbo.Providers.Generics
{
    using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;

    /// <summary>Creates and adds business objects whose table has an InternalKey, mapped by their column attributes.</summary>
    public class PmxDataInternalKeyProvider<T> : SboProvider where T : class, new()
    {
        public T GetNewBO() => new T();

        public void AddBO(T bo)
        {
            var table = typeof(T).GetCustomAttribute<SboTableDefinitionAttribute>().Name;
            var columns = typeof(T).GetProperties()
                .Select(p => new { Property = p, Definition = p.GetCustomAttribute<SboColumnDefinitionAttribute>() })
                .Where(c => c.Definition != null && c.Property.Name != "InternalKey")
                .ToList();
            var values = columns.Select(c =>
            {
                var value = c.Property.GetValue(bo);
                var convertorType = c.Definition.SboBOColumnConverterType;
                if (value != null && convertorType != null) return ((ISboColumnConvertor)Activator.CreateInstance(convertorType)).ToDatabase(value);
                return value != null && value.GetType().IsEnum ? Convert.ToInt32(value) : value;
            }).ToArray();
            Connection.Execute(string.Format("INSERT INTO \"{0}\" ({1}) VALUES ({2})", table,
                string.Join(", ", columns.Select(c => "\"" + c.Definition.Name + "\"")),
                string.Join(", ", columns.Select((c, i) => "@p" + i))), values);
            // last_insert_rowid() is SQLite's, not SQL Server's or SAP HANA's. It returns the
            // rowid of the row just inserted on this connection, which becomes InternalKey.
            typeof(T).GetProperty("InternalKey")?.SetValue(bo, Convert.ToInt32(Connection.ExecuteScalar("SELECT last_insert_rowid()")));
        }
    }
}
