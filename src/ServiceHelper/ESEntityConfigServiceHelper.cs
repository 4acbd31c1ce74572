using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.FullTextSearch.ServiceHelper
{
    /// <summary>
    /// The entity search configuration, read from entity.search.config.json beside the assembly:
    /// one row per configured form (FOBJECTTYPEID, FNAME, CFGRENAME, FMODELTYPEID) with its
    /// ESEntityCfgEntry rows.
    /// </summary>
    public static class ESEntityConfigServiceHelper
    {
        private static readonly Lazy<DynamicObjectCollection> Config = new Lazy<DynamicObjectCollection>(() =>
            ToCollection(JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "entity.search.config.json")))));

        private static DynamicObjectCollection ToCollection(JArray rows)
        {
            var collection = new DynamicObjectCollection();
            foreach (JObject row in rows)
            {
                collection.Add(new DynamicObject(row.Properties().ToDictionary(p => p.Name,
                    p => p.Value is JArray entries ? ToCollection(entries) : ((JValue)p.Value).Value)));
            }
            return collection;
        }

        public static DynamicObjectCollection GetEntityCfgListWithModelType(Context ctx)
        {
            return Config.Value;
        }

        /// <summary>The configuration of the form (id case ignored), or null.</summary>
        public static DynamicObject GetEsEntitySearchCfg(Context ctx, string formId)
        {
            return Config.Value.FirstOrDefault(c => string.Equals(Convert.ToString(c["FOBJECTTYPEID"]), formId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
