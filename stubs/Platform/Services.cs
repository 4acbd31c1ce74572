// Stand-in of the host platform's services: metadata, records, permissions, menus and sign-in, answered from the host data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Core.YunZhiJia;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Core.Permission
{
    public class Organization
    {
        public long Id { get; set; }
    }

    public enum FieldInv
    {
        Read
    }

    public class BusinessObject
    {
        public BusinessObject(long orgId)
        {
        }

        public string Id { get; set; }
        public string pkId { get; set; }
        public long UserId { get; set; }
        public Dictionary<string, long> OrgFieldAndValue { get; } = new Dictionary<string, long>();
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public string FilterClauseWihtKey { get; set; }
        public bool RequiresDataPermission { get; set; }
        public List<long> IsolationOrgList { get; set; }
        public int Limit { get; set; }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public enum Enum_TimingPoint
    {
        Init
    }

    public class ValidationResult
    {
        public bool IsSuccess { get; set; }
    }
}

namespace Kingdee.BOS.Core.YunZhiJia
{
    public class SignInData
    {
        public string access_token { get; set; }
        public string auth_code { get; set; }
    }

    public class SignInResponse
    {
        public SignInData data { get; set; }
    }

    /// <summary>The answer of a sign-in service; the stand-in's sign-in never succeeds.</summary>
    public class SignInResult
    {
        public bool Successful { get; set; }
        public SignInResponse Result { get; set; }
    }
}

namespace Kingdee.BOS.ServiceHelper
{
    public static class FormMetaDataCache
    {
        /// <summary>
        /// Nothing is cached in this stub: every call reads the form from the host data again,
        /// which the platform's cached lookup does not do.
        /// </summary>
        public static FormMetadata GetCachedFormMetaData(Context ctx, string formId)
        {
            return FormMetadata.Find(formId);
        }
    }

    public static class MetaDataServiceHelper
    {
        public static FormMetadata GetFormMetaData(Context ctx, string formId)
        {
            return FormMetadata.Find(formId);
        }
    }

    public static class BusinessDataServiceHelper
    {
        private static IEnumerable<JToken> Find(string formId, IEnumerable<string> ids)
        {
            var idSet = new HashSet<string>(ids);
            return HostData.Records(formId).Where(r => idSet.Contains(Convert.ToString(r["Id"])));
        }

        /// <summary>
        /// The form's records whose key is quoted in the key filter, in the isolation organisations
        /// where the record has an organisation, at most Limit of them, with the type's properties.
        /// </summary>
        public static DynamicObject[] Load(Context ctx, DynamicObjectType type, QueryBuilderParemeter param)
        {
            var formId = param.FormId ?? type.FormId;
            // Only the quoted literals in the key filter are used, as record keys, with doubled
            // quotes turned back into one. Every other condition is ignored, and so is
            // RequiresDataPermission, whereas the platform runs the filter as a query.
            var ids = Regex.Matches(param.FilterClauseWihtKey ?? "", "'((?:[^']|'')*)'").Select(m => m.Groups[1].Value.Replace("''", "'"));
            var form = FormMetadata.Find(formId).BusinessInfo;
            var orgKey = form.GetForm().ElementType == 400 ? form.GetForm().UseOrgFieldKey : form.MainOrgField?.Key;
            var records = Find(formId, ids).Where(r => orgKey == null || r[orgKey] == null || param.IsolationOrgList == null
                || param.IsolationOrgList.Contains((long)r[orgKey]));
            if (param.Limit > 0) records = records.Take(param.Limit);
            return records.Select(r =>
            {
                var values = new Dictionary<string, object> { { "Id", (string)r["Id"] } };
                foreach (var property in (JObject)r)
                {
                    if (type.Properties == null || type.Properties.Contains(property.Key, StringComparer.OrdinalIgnoreCase))
                        values[property.Key] = ((JValue)property.Value).Value;
                }
                return new DynamicObject(values);
            }).ToArray();
        }

        public static bool TryGetStatusByFuncDataAuth(Context ctx, BusinessInfo info, string formId, string pkId, out OperationStatus status)
        {
            // In this stub the status is always EDIT, and the result only says whether the record
            // exists. No function or data permission is checked, as the platform would check it.
            status = OperationStatus.EDIT;
            return Find(formId, new[] { pkId }).Any();
        }

        public static ValidationResult Validate(Context ctx, BusinessInfo info, string[] pkIds, string operation, Enum_TimingPoint timingPoint, object option)
        {
            // The operation, timing point and option are ignored, so no validation rule runs as on
            // the platform. Success only means that every key names a record, and a repeated key
            // gives false because the key set holds it once.
            return new ValidationResult { IsSuccess = Find(info.GetForm().Id, pkIds).Count() == pkIds.Length };
        }
    }

    public static class PermissionServiceHelper
    {
        public static List<Organization> GetUserOrg(Context ctx)
        {
            return HostData.UserOrgIds().Select(id => new Organization { Id = id }).ToList();
        }

        /// <summary>The fields the user may not read, per form of the business objects.</summary>
        public static Dictionary<string, List<string>> GetNotAllowFieldList(Context ctx, List<BusinessObject> objects, FieldInv inv)
        {
            var result = new Dictionary<string, List<string>>();
            var denied = (JObject)HostData.Current["notAllowFields"] ?? new JObject();
            foreach (var bo in objects)
            {
                var keys = denied.GetValue(bo.Id, StringComparison.OrdinalIgnoreCase);
                if (keys != null) result[bo.Id] = keys.Values<string>().ToList();
            }
            return result;
        }
    }

    public static class MainConsoleServerHelper
    {
        public static JSONArray GetFullTextSearchMenuData(Context ctx, string siteId, bool filterHidedMenu, bool filterNoPermMenu)
        {
            var menus = (HostData.Current["menus"] ?? new JArray())
                .Where(m => !(filterHidedMenu && (bool?)m["hidden"] == true) && !(filterNoPermMenu && (bool?)m["permitted"] == false))
                .Select(JSONObject.FromToken);
            return new JSONArray(menus);
        }
    }

    public static class CloudPlatServiceHelper
    {
        public static SignInResult Authentication(Context ctx, string productInstanceId, string passportId)
        {
            return new SignInResult { Successful = false };
        }
    }

    public static class YunZhiJiaServiceHelper
    {
        public static SignInResult GetAuthCode(Context ctx, string accessToken, string appId)
        {
            return new SignInResult { Successful = false };
        }
    }
}
