// Stand-in of the host platform: the context, the platform exceptions and the host data that the stand-in serves.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS
{
    public class ClientInfo
    {
        public int ClientType { get; set; }
    }

    public class OrganizationInfo
    {
        public long ID { get; set; }
    }

    public class KDTimeZone
    {
        public TimeSpan Offset { get; set; }

        public DateTime ConvertTime(DateTime time, KDTimeZone target)
        {
            return time - this.Offset + target.Offset;
        }
    }

    public class Context
    {
        public string TenantId { get; set; }
        public string KDPassportId { get; set; }
        public string DBId { get; set; }
        public string UserName { get; set; }
        public long UserId { get; set; }
        public ClientInfo ClientInfo { get; set; }
        public int DatabaseCategory { get; set; }
        public OrganizationInfo CurrentOrganizationInfo { get; set; }
        public KDTimeZone CurrentUserTimeZone { get; set; } = new KDTimeZone();
        public KDTimeZone SystemTimeZone { get; set; } = new KDTimeZone();

        public string GetAreaCacheKey()
        {
            return "area_" + this.DBId;
        }
    }

    public class KDException : Exception
    {
        public KDException(string code, string message) : base(message)
        {
        }
    }

    public class KDNotBuyLicenseException : Exception
    {
    }

    public class KDConfiguration
    {
        public static KDConfiguration Current => new KDConfiguration { KnowLedgeUrl = HostData.Current.Value<string>("knowledgeUrl") };

        public string KnowLedgeUrl { get; set; }
    }

    /// <summary>SQL Server storage type codes of a field's column.</summary>
    public enum SqlStorageType
    {
        SqlDate = 40,
        SqlTinyInt = 48,
        SqlSmallInt = 52,
        SqlInt = 56,
        SqlMoney = 60,
        SqlDatetime = 61,
        SqlFloat = 62,
        SqlBit = 104,
        Decimal = 106,
        SqlNumeric = 108,
        SqlSmallMoney = 122,
        SqlBigInt = 127
    }

    /// <summary>
    /// The host's data (forms, records, menus, the user, organisations), loaded by the host from
    /// one JSON file; the stand-in's services answer from it.
    /// </summary>
    public static class HostData
    {
        public static JObject Current { get; private set; } = new JObject();

        public static void Load(string path)
        {
            Current = JObject.Parse(File.ReadAllText(path));
            Core.Metadata.FormMetadata.Forms.Clear();
        }

        public static JToken Records(string formId)
        {
            foreach (var pair in (JObject)Current["records"] ?? new JObject())
            {
                if (string.Equals(pair.Key, formId, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            }
            return new JArray();
        }

        public static IEnumerable<long> UserOrgIds()
        {
            return (Current["userOrgs"] ?? new JArray()).Values<long>();
        }
    }
}
