/*
 * Builds the search-facing description of a form: which of its fields can be searched, under what
 * captions, and with which simplified type (text, number, date, enum, or the form id of a
 * referenced base-data object). GetBillFormMeta serves that description from a per-database cache
 * and otherwise builds it with GetSchemeFilterMeta. That method crosses the form's query select
 * fields with the search-enabled keys from the ES entity configuration, maps each surviving field
 * by its field class, and finishes with ConvertEntityType. The other methods expose cached form
 * metadata, the primary key type, header field lists, and the enum and boolean item lists for
 * combo and checkbox fields.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.QueryElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.FullTextSearch.Common;
using Kingdee.BOS.FullTextSearch.Model;
using Kingdee.BOS.FullTextSearch.ServiceHelper;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.FullTextSearch.Core
{
    [HotUpdate]
    public class EntityMetaManager
    {
        public EntityMetaManager()
        {

        }
        public EntityMeta GetBillFormMeta(Context ctx, string billFormId)
        {
            // Entries live under the context's database id, region FilterEntityMeta, key
            // portal.so.meta.{formId}, so form X is stored as portal.so.meta.X. A miss builds the
            // meta with GetSchemeFilterMeta and stores it for later calls.
            var key = string.Format("portal.so.meta.{0}", billFormId);
            var filterEntityMeta = CacheUtil.GetCache(ctx.DBId, "FilterEntityMeta", key) as EntityMeta;
            if (filterEntityMeta != null)
            {
                return filterEntityMeta;
            }
            filterEntityMeta = GetSchemeFilterMeta(ctx, billFormId);
            CacheUtil.SetCache(ctx.DBId, "FilterEntityMeta", key, filterEntityMeta);
            return filterEntityMeta;
        }

        /// <summary>
        /// 获取es查询字段
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billFormId"></param>
        /// <returns></returns>
        public EntityMeta GetSchemeFilterMeta(Context ctx, string billFormId)
        {
            var fieldList = new List<FieldMeta>();
            var bill = FormMetaDataCache.GetCachedFormMetaData(ctx, billFormId);
            var layout = bill.GetLayoutInfo();
            var caption = layout.GetFormAppearance().Caption;
            var billFormMeta = new EntityMeta();
            billFormMeta.Number = billFormId;
            billFormMeta.Name = caption;

            QueryInfo queryinfo = bill.BusinessInfo.GetQueryInfo();
            BusinessInfo businessInfo = bill.BusinessInfo;
            // Only select fields whose RealKey is in this set are described. The set uses the
            // default case-sensitive string comparison, so a configured FieldKey must match
            // RealKey exactly, including case.
            var fieldkeys = GetEsEntitySearchFields(ctx, billFormId);
            foreach (var selectfield in queryinfo.SelectFields)
            {
                if (!fieldkeys.Contains(selectfield.RealKey))
                    continue;
                // Keys with no field in the business info are skipped.
                Field field = businessInfo.GetField(selectfield.RealKey);
                if (field == null)
                {
                    continue;
                }
                // For a lookup field, only the select field whose Key is RealKey plus a dot plus
                // the name property key is kept. With RealKey FSupplierId and name property FName,
                // only FSupplierId.FName survives. Lookups without a name property are skipped.
                if (field is ILookUpField)
                {
                    if (!(selectfield is SelectLookUpField))
                    {
                        continue;
                    }
                    var lookUpField = ((SelectLookUpField)selectfield).LookUpField;
                    if (lookUpField.NameProperty == null || !StringUtils.EqualsIgnoreCase(selectfield.Key, selectfield.RealKey + "." + lookUpField.NameProperty.Key))
                    {
                        continue;
                    }
                }
                FieldMeta fieldMeta;
                // Combo and checkbox fields must get a ComboFieldMeta because the enum and boolean
                // branches below cast to it to set ComboItems.
                if (field is ComboField || field is CheckBoxField)
                {
                    fieldMeta = new ComboFieldMeta();
                }
                else
                {
                    fieldMeta = new FieldMeta();
                }
                fieldMeta.Name = selectfield.Caption;
                fieldMeta.Number = selectfield.Key;
                // Type starts as the name of the select field's property type and is narrowed
                // below; a String name later becomes text in ConvertEntityType.
                var propertyType = selectfield.PropertyType.Name;
                fieldMeta.Type = propertyType;

                // 基础资料字段
                if (selectfield is SelectLookUpField)
                {
                    // For base data, Type becomes the referenced object's form id. The buyer,
                    // saler, warehouse-worker and planner forms are all reported as BD_Empinfo.
                    fieldMeta.Type = ((SelectLookUpField)selectfield).LookUpField.LookUpObject.FormId;

                    if (StringUtils.EqualsIgnoreCase(fieldMeta.Type, "BD_BUYER")
                        || StringUtils.EqualsIgnoreCase(fieldMeta.Type, "BD_Saler")
                        || StringUtils.EqualsIgnoreCase(fieldMeta.Type, "BD_WAREHOUSEWORKERS")
                        || StringUtils.EqualsIgnoreCase(fieldMeta.Type, "BD_PLANNER"))
                    {
                        fieldMeta.Type = "BD_Empinfo";
                    }
                }

                // 枚举型
                if (field is ComboField)
                {
                    ((ComboFieldMeta)fieldMeta).ComboItems = GetComboItems((ComboField)field);
                    fieldMeta.Type = "enum";
                }

                // 布尔型
                if (field is CheckBoxField)
                {
                    ((ComboFieldMeta)fieldMeta).ComboItems = BooleanItems;
                    fieldMeta.Type = "enum";
                }

                // This runs last, so enum and base-data form-id types are kept unless the field is
                // a DecimalField or DateTimeField.
                ConvertEntityType(fieldMeta, field);
                fieldList.Add(fieldMeta);
            }
            billFormMeta.Field = fieldList;
            return billFormMeta;
        }

        public HashSet<string> GetEsEntitySearchFields(Context ctx, string formId)
        {
            HashSet<string> resultSet = new HashSet<string>();
            // A missing configuration yields an empty set, so GetSchemeFilterMeta then describes
            // no fields. Each row with IsSuppSearch true adds its FieldKey, and duplicate keys
            // collapse in the set.
            var esEntitySearchCfg = ESEntityConfigServiceHelper.GetEsEntitySearchCfg(ctx, formId);
            if (esEntitySearchCfg != null)
            {
                var esEntityCfgCollection = esEntitySearchCfg["ESEntityCfgEntry"] as DynamicObjectCollection;
                foreach (var item in esEntityCfgCollection)
                {
                    var isSearch = Convert.ToBoolean(item["IsSuppSearch"]);
                    if (isSearch)
                    {
                        resultSet.Add((item["FieldKey"]).ToString());
                    }
                }
            }
            return resultSet;
        }
        /// <summary>
        /// 获取表单元数据主键类型
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="billFormId"></param>
        public EnumPkFieldType GetFormMetaDataPKFileType(Context ctx, string billFormId)
        {
            var bill = FormMetaDataCache.GetCachedFormMetaData(ctx, billFormId);
            return bill.BusinessInfo.GetForm().PkFieldType;
        }

        public FormMetadata GetFormMetaData(Context ctx, string billFormId)
        {
            return FormMetaDataCache.GetCachedFormMetaData(ctx, billFormId);
        }
        public FormMetadata GetCachedFormMetaData(Context ctx, string strFormId)
        {
            return FormMetaDataCache.GetCachedFormMetaData(ctx, strFormId);
        }

        /// <summary>
        /// 获取表单的所有列
        /// </summary>
        public List<FieldMeta> GetFormMetaDataHeadEntityFieldList(Context ctx, string billFormId)
        {
            List<FieldMeta> resultList = new List<FieldMeta>();
            var bill = FormMetaDataCache.GetCachedFormMetaData(ctx, billFormId);
            var res = bill.BusinessInfo;
            var fieldvalue = res.GetFieldList();
            if (fieldvalue.Any())
            {
                foreach (var item in fieldvalue)
                {
                    Field field = res.GetField(item.Key);
                    // Image, file, attachment, business-flow, color, XML, encrypted, base-property
                    // and proxy fields are excluded. Of the rest, only fields on the header or
                    // sub-header entity are listed, each with its caption for locale 2052.
                    if (field != null &&
                        !(field is ImageField) &&
                        !(field is FileServerField) &&
                        !(field is AttachmentField) &&
                        !(field is AttachmentCountField) &&
                        !(field is BusinessFlowField) &&
                        !(field is ColorField) &&
                        !(field is MultiXMLField) &&
                        !(field is TextDBEncryptField) &&
                        !(field is AmountDBEncryptField) &&
                        !(field is XMLField) &&
                        !(field is BasePropertyField) &&
                        !(field is ProxyField))
                    {
                        if (item.Entity is HeadEntity || item.Entity is SubHeadEntity)
                        {
                            resultList.Add(new FieldMeta() { Name = item.Name.GetString(2052), Number = item.Key });
                        }
                    }
                }
            }

            return resultList;
        }
        private void ConvertEntityType(FieldMeta fieldMeta, Field billField)
        {
            // 文本类型
            if (StringUtils.EqualsIgnoreCase(fieldMeta.Type, "String"))
            {
                fieldMeta.Type = "text";
                return;
            }

            // 数值类型
            if (billField is DecimalField)
            {
                fieldMeta.Type = "number";
                return;
            }

            // 日期类型
            if (billField is DateTimeField)
            {
                fieldMeta.Type = "date";
                return;
            }
            if (fieldMeta.Type == null)
            {
                fieldMeta.Type = "text";
            }
        }

        /// <summary>
        /// 获取枚举型
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private List<FieldValue> GetComboItems(ComboField field)
        {
            var result = new List<FieldValue>();
            // Bill status fields take their items from StatusItems rather than GetValidItems; a
            // null source in either branch yields an empty list.
            if (field is BillStatusField)
            {
                var statuses = ((BillStatusField)field).StatusItems;
                if (statuses == null)
                {
                    return new List<FieldValue>();
                }
                foreach (StatusItem item in statuses)
                {
                    var fv = new FieldValue();
                    fv.Name = item.StatusName;
                    fv.Number = item.StatusValue;
                    result.Add(fv);
                }
                return result;
            }

            var items = field.GetValidItems();
            if (items == null)
            {
                return new List<FieldValue>();
            }
            foreach (var item in items)
            {
                var fv = new FieldValue();
                fv.Name = item.Caption;
                fv.Number = item.Value;
                result.Add(fv);
            }
            return result;
        }

        /// <summary>
        /// 获取布尔型
        /// </summary>
        /// <returns></returns>
        private List<FieldValue> BooleanItems
        {
            // A new two-item list is built on every access, true first and then false, so callers
            // never share one list.
            get
            {
                List<FieldValue> result = new List<FieldValue>();
                var yesFieldValue = new FieldValue();
                yesFieldValue.Name = "是";
                yesFieldValue.Number = "true";
                result.Add(yesFieldValue);

                var noFieldValue = new FieldValue();
                noFieldValue.Name = "否";
                noFieldValue.Number = "false";
                result.Add(noFieldValue);
                return result;
            }
        }
    }
}
