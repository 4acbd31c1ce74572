// Stand-in of the host platform's form metadata: forms, fields and query columns, built from the host data's form list.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Metadata
{
    public class LocaleValue
    {
        public string Value { get; set; }

        /// <summary>
        /// The locale id is ignored and every locale gets the one stored text, whereas the
        /// platform's LocaleValue keeps a separate text for each locale id.
        /// </summary>
        public string GetString(int lcid)
        {
            return this.Value;
        }

        public override string ToString()
        {
            return this.Value;
        }
    }

    public enum OperationStatus
    {
        EDIT
    }

    public enum FormOperationEnum
    {
        View,
        Audit
    }

    public enum EnumPkFieldType
    {
        Int64,
        Guid
    }

    public class FormAppearance
    {
        public string Caption { get; set; }
    }

    public class LayoutInfo
    {
        public FormAppearance Appearance { get; set; }

        public FormAppearance GetFormAppearance()
        {
            return this.Appearance;
        }
    }

    public class FormMetadata
    {
        internal static readonly ConcurrentDictionary<string, FormMetadata> Forms = new ConcurrentDictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        public BusinessInfo BusinessInfo { get; set; }
        public string Name { get; set; }

        public LayoutInfo GetLayoutInfo()
        {
            return new LayoutInfo { Appearance = new FormAppearance { Caption = this.Name } };
        }

        /// <summary>The host data's form with this id (case ignored), or null.</summary>
        public static FormMetadata Find(string formId)
        {
            if (formId == null) return null;
            return Forms.GetOrAdd(formId, id =>
            {
                var json = (HostData.Current["forms"] ?? new JArray()).FirstOrDefault(f => string.Equals((string)f["id"], id, StringComparison.OrdinalIgnoreCase));
                return json == null ? null : Build((JObject)json);
            });
        }

        private static readonly Dictionary<string, Func<Field>> Kinds = new Dictionary<string, Func<Field>>
        {
            { "decimal", () => new DecimalField() }, { "date", () => new DateTimeField() }, { "checkbox", () => new CheckBoxField() },
            { "image", () => new ImageField() }, { "fileserver", () => new FileServerField() }, { "attachment", () => new AttachmentField() },
            { "attachmentcount", () => new AttachmentCountField() }, { "businessflow", () => new BusinessFlowField() }, { "color", () => new ColorField() },
            { "multixml", () => new MultiXMLField() }, { "textencrypt", () => new TextDBEncryptField() }, { "amountencrypt", () => new AmountDBEncryptField() },
            { "xml", () => new XMLField() }, { "baseproperty", () => new BasePropertyField() }, { "proxy", () => new ProxyField() },
            { "combo", () => new ComboField() }, { "mulcombo", () => new MulComboField() }, { "status", () => new BillStatusField() },
        };

        private static FormMetadata Build(JObject json)
        {
            var form = new Form
            {
                Id = (string)json["id"],
                Name = new LocaleValue { Value = (string)json["name"] },
                ElementType = (int?)json["elementType"] ?? 100,
                PkFieldName = (string)json["pkFieldName"] ?? "FID",
                PkFieldType = Enum.Parse<EnumPkFieldType>((string)json["pkFieldType"] ?? "Int64"),
                NameFieldKey = (string)json["nameField"],
                UseOrgFieldKey = (string)json["useOrgField"]
            };
            var fields = new List<Field>();
            foreach (JObject f in json["fields"] ?? new JArray())
            {
                var kind = (string)f["kind"] ?? "text";
                Field field = kind == "basedata"
                    ? new BaseDataField { NameProperty = new NameProperty { Key = (string)f["nameProperty"] ?? "FName" }, LookUpObject = new LookUpObject { FormId = (string)f["lookUpForm"] } }
                    : Kinds.TryGetValue(kind, out var create) ? create() : new Field();
                field.Key = (string)f["key"];
                field.PropertyName = field.Key;
                field.Name = new LocaleValue { Value = (string)f["name"] };
                field.FieldType = (int?)f["storageType"] ?? (kind == "date" ? 61 : kind == "decimal" ? 106 : kind == "integer" ? 56 : 231);
                field.Entity = (string)f["entity"] == "entry" ? new Entity() : new HeadEntity();
                field.PropertyType = kind == "decimal" ? typeof(decimal) : kind == "date" ? typeof(DateTime) : kind == "integer" ? typeof(int) : kind == "checkbox" ? typeof(bool) : typeof(string);
                var items = (f["items"] ?? new JArray()).Select(i => new EnumItem { Value = (string)i["value"], Caption = (string)i["caption"] }).ToList();
                if (field is BillStatusField status) status.StatusItems = items.Select(i => new StatusItem { StatusValue = i.Value, StatusName = i.Caption }).ToList();
                else if (field is ComboField combo) combo.Items = items;
                fields.Add(field);
            }
            var info = new BusinessInfo { Form = form, Fields = fields };
            info.BillNoFieldKey = (string)json["billNoField"];
            info.MainOrgField = info.GetField((string)json["mainOrgField"]);
            return new FormMetadata { BusinessInfo = info, Name = form.Name.Value };
        }
    }

    public class BusinessInfo
    {
        internal Form Form { get; set; }
        internal List<Field> Fields { get; set; }
        internal string BillNoFieldKey { get; set; }
        internal IList<string> SubFieldKeys { get; set; }

        public Field MainOrgField { get; internal set; }

        public Form GetForm()
        {
            return this.Form;
        }

        public Field GetField(string key)
        {
            return this.Fields.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Field GetBillNoField()
        {
            return this.GetField(this.BillNoFieldKey);
        }

        public List<Field> GetFieldList()
        {
            return this.Fields;
        }

        /// <summary>The columns of the form's query: one per field, and the name column of each look-up.</summary>
        public QueryInfo GetQueryInfo()
        {
            var query = new QueryInfo();
            foreach (var field in this.Fields)
            {
                if (field is BaseDataField lookUp)
                    query.SelectFields.Add(new SelectLookUpField { Key = field.Key + "." + lookUp.NameProperty.Key, RealKey = field.Key, Caption = field.Name.Value, PropertyType = typeof(string), LookUpField = lookUp });
                else
                    query.SelectFields.Add(new SelectField { Key = field.Key, RealKey = field.Key, Caption = field.Name.Value, PropertyType = field.PropertyType });
            }
            return query;
        }

        public BusinessInfo GetSubBusinessInfo(List<string> fieldKeys)
        {
            return new BusinessInfo { Form = this.Form, Fields = this.Fields, BillNoFieldKey = this.BillNoFieldKey, MainOrgField = this.MainOrgField, SubFieldKeys = fieldKeys };
        }

        public DynamicObjectType GetDynamicObjectType()
        {
            return new DynamicObjectType { FormId = this.Form.Id, Properties = this.SubFieldKeys };
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class FormOperation
    {
        public string Operation { get; set; }
    }

    public class Form
    {
        public string Id { get; set; }
        public LocaleValue Name { get; set; }
        public string NameFieldKey { get; set; }
        public string PkFieldName { get; set; }
        public string UseOrgFieldKey { get; set; }
        public int ElementType { get; set; }
        public EnumPkFieldType PkFieldType { get; set; }

        public FormOperation GetOperation(string operation)
        {
            return new FormOperation { Operation = operation };
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
    }

    public class HeadEntity : Entity
    {
    }

    public class SubHeadEntity : Entity
    {
    }
}

namespace Kingdee.BOS.Core.Metadata.StatusElement
{
    public class StatusItem
    {
        public string StatusName { get; set; }
        public string StatusValue { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.QueryElement
{
    public class QueryInfo
    {
        public List<SelectField> SelectFields { get; } = new List<SelectField>();
    }

    public class SelectField
    {
        public string Key { get; set; }
        public string RealKey { get; set; }
        public string Caption { get; set; }
        public Type PropertyType { get; set; }
    }

    public class SelectLookUpField : SelectField
    {
        public BaseDataField LookUpField { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }
        public int FieldType { get; set; }
        public LocaleValue Name { get; set; }
        public Entity Entity { get; set; }
        public string PropertyName { get; set; }
        internal Type PropertyType { get; set; }

        public virtual object GetFieldValue(DynamicObject data)
        {
            return data?[this.PropertyName];
        }
    }

    public interface ILookUpField
    {
    }

    public class NameProperty
    {
        public string Key { get; set; }
    }

    public class LookUpObject
    {
        public string FormId { get; set; }
    }

    public class BaseDataField : Field, ILookUpField
    {
        public NameProperty NameProperty { get; set; }
        public LookUpObject LookUpObject { get; set; }

        /// <summary>The referenced record of the look-up form, or null.</summary>
        public override object GetFieldValue(DynamicObject data)
        {
            var id = Convert.ToString(base.GetFieldValue(data));
            var record = HostData.Records(this.LookUpObject.FormId).FirstOrDefault(r => Convert.ToString(r["Id"]) == id);
            return record == null ? null : new DynamicObject(((JObject)record).ToObject<Dictionary<string, object>>());
        }

        public object GetRefPropertyValue(DynamicObject refData, string property)
        {
            return refData[property];
        }

        public object GetRefPropertyValue2(DynamicObject refData, string property)
        {
            return refData?[property];
        }
    }

    public class EnumItem
    {
        public string Value { get; set; }
        public string Caption { get; set; }
    }

    public class ComboField : Field
    {
        internal List<EnumItem> Items { get; set; } = new List<EnumItem>();

        public List<EnumItem> GetValidItems()
        {
            return this.Items;
        }

        public string GetEnumItemName(string value)
        {
            return this.Items.FirstOrDefault(i => i.Value == value)?.Caption ?? "";
        }
    }

    public class BillStatusField : ComboField
    {
        public List<StatusItem> StatusItems { get; set; }

        public string GetStatusName(string value)
        {
            return this.StatusItems.FirstOrDefault(i => i.StatusValue == value)?.StatusName ?? "";
        }
    }

    public class MulComboField : ComboField
    {
        public string GetMulEnumItemName(string values)
        {
            return string.Join(",", values.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(this.GetEnumItemName));
        }
    }

    public class CheckBoxField : Field { }
    public class DecimalField : Field { }
    public class DateTimeField : Field { }
    public class ImageField : Field { }
    public class FileServerField : Field { }
    public class AttachmentField : Field { }
    public class AttachmentCountField : Field { }
    public class BusinessFlowField : Field { }
    public class ColorField : Field { }
    public class MultiXMLField : Field { }
    public class TextDBEncryptField : Field { }
    public class AmountDBEncryptField : Field { }
    public class XMLField : Field { }
    public class BasePropertyField : Field { }
    public class ProxyField : Field { }
}
